using EntityStates;

namespace TobiramaSenju
{
    /// <summary>
    /// Main state of the "Body" machine: GenericCharacterMain, except that a Jump which attaches to
    /// a wall is the wall run's (no normal jump is spent on it), and while attached the wall run
    /// steers the motor. Once off the wall, jumps count as usual.
    /// </summary>
    public class TobiramaMain : GenericCharacterMain
    {
        WallRun wallRun;

        public override void OnEnter() { base.OnEnter(); wallRun = GetComponent<WallRun>(); }

        protected override void HandleMovements()
        {
            if (wallRun && wallRun.ViewRunning) { jumpInputReceived = false; return; }
            base.HandleMovements();
        }

        protected override void ProcessJump()
        {
            if (jumpInputReceived && wallRun && wallRun.HoldsJump) jumpInputReceived = false;
            base.ProcessJump();
        }
    }
}
