/*
 * Holds the result of one registration attempt: an outcome, an integer offset, a confidence,
 * inlier and counted tallies, an ambiguity flag, a reason and a list of vote-weighted (DeltaX,
 * DeltaY) candidates. The constructor fills every property, and ToString builds a one-line summary
 * using RawValue's outcome token.
 */
namespace Clap.Scroll
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Globalization;

    public record struct Registration
    {
        public RegistrationOutcome Outcome { get; set; }
        public int Offset { get; set; }
        public double Confidence { get; set; }
        public int Inliers { get; set; }
        public int Counted { get; set; }
        public bool Ambiguous { get; set; }
        public string Reason { get; set; }
        public IReadOnlyList<(int DeltaX, int DeltaY, int Votes)> Candidates { get; set; }

        public Registration(
            RegistrationOutcome outcome,
            int offset,
            double confidence,
            int inliers,
            int counted,
            bool ambiguous,
            string reason,
            IReadOnlyList<(int DeltaX, int DeltaY, int Votes)>? candidates = null)
        {
            this.Outcome = outcome;
            this.Offset = offset;
            this.Confidence = confidence;
            this.Inliers = inliers;
            this.Counted = counted;
            this.Ambiguous = ambiguous;
            this.Reason = reason;
            // Null candidates become an empty array, so callers can enumerate Candidates without a
            // null check.
            this.Candidates = candidates ?? Array.Empty<(int, int, int)>();
        }

        /// <summary>
        /// Any value not listed, including undefined enum values, maps to "mismatch".
        /// </summary>
        public static string RawValue(RegistrationOutcome outcome) => outcome switch
        {
            RegistrationOutcome.Matched => "matched",
            RegistrationOutcome.NoMotion => "noMotion",
            RegistrationOutcome.Featureless => "featureless",
            _ => "mismatch",
        };

        public override readonly string ToString()
        {
            var ci = CultureInfo.InvariantCulture;
            // Invariant culture keeps the decimal point a period; for example Matched, 12, 0.876,
            // 30, 40 gives "matched offset 12 conf 0.88 (30/40)".
            var summary = string.Create(ci, $"{RawValue(this.Outcome)} offset {this.Offset} conf {this.Confidence:F2} ({this.Inliers}/{this.Counted})");
            // The suffixes appear only when set; a null or empty Reason adds nothing.
            return summary +
                   (this.Ambiguous ? " ambiguous" : "") +
                   (string.IsNullOrEmpty(this.Reason) ? "" : " — " + this.Reason);
        }
    }
}
