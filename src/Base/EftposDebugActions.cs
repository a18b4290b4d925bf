namespace WelraRix.Eftpos.Base
{
    /// <summary>
    /// Points at which a controller exits the process on purpose, to try crash recovery.
    /// </summary>
    public class EftposDebugActions
    {
        public enum eAction
        {
            None = 0,
            ExitBeforeReturn = 2002,
            ExitBeforeCommit = 3003,
            ExitBeforeRefSet = 4004
        }
    }
}
