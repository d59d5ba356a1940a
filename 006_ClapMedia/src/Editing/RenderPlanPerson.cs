using Clap.Core;

namespace Clap.Media.Editing;

/// <summary>What the player and the save ask of a render plan about the person matte.</summary>
public static class RenderPlanPerson
{
    extension(RecordingRenderPlan plan)
    {
        /// <summary>Whether the plan's camera bubble pops the person out of it, so the camera
        /// frames need the person's matte.</summary>
        public bool WantsPerson => plan.Webcam?.PopOut is not null || plan.MovingWebcam?.PopOut is not null;
    }
}
