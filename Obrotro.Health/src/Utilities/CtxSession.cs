namespace Obrotro.Health.Utilities
{
    using System.Diagnostics;

    public class CtxSession
    {
        public int SessionId { get; private set; }

        public delegate int Delegate_GetCurrentSessionId();

        private static CtxSession mCurrentSession;

        //This delegate instance should be re-assigned when init
        public static Delegate_GetCurrentSessionId GetCurrentSessionId;

        /// <summary>
        /// Fixed at type initialization from the process session; it does not follow later changes
        /// to GetCurrentSessionId.
        /// </summary>
        public static CtxSession CurrentSession => mCurrentSession;

        /// <summary>
        /// initialize csession
        /// </summary>
        static CtxSession()
        {
            // Assigned before mCurrentSession is created so the delegate is ready as soon as the
            // type initializes; callers may replace it afterwards.
            GetCurrentSessionId = getCurrentSessionId;
            mCurrentSession = new CtxSession(Process.GetCurrentProcess().SessionId);
        }

        /// <summary>
        /// Initializes a new instance of the CtxSession class.
        /// </summary>
        /// <param name="sessionId">the sessionId</param>
        public CtxSession(int sessionId)
        {
            SessionId = sessionId;
        }

        public static string GetCurrentSessionName()
        {
            // Don't use SessionId to get Session Name.
            // A same session can have different session IDs in a session sharing scenario.
            return System.Environment.GetEnvironmentVariable("SESSIONNAME");
        }

        //This was set to the real delegate at static ctor time
        private static int getCurrentSessionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

    }
}
