/*
 * Immutable optional settings for registration: an expected value and a minimum overlap, each null
 * unless supplied.
 */
namespace Clap.Scroll
{
    public readonly record struct RegistrationOptions
    {
        public int? Expected { get; init; }
        public int? MinOverlap { get; init; }

        public RegistrationOptions(
            int? expected = null,
            int? minOverlap = null)
        {
            this.Expected = expected;
            this.MinOverlap = minOverlap;
        }
    }
}
