namespace Common.Shared
{
    /// <summary>
    /// Groups the status and choice enums shared across the app so callers write
    /// SharedEnums.ApiStatus and similar; the class holds no members of its own.
    /// </summary>
    public class SharedEnums
    {
        public enum ApiStatus
        {
            Error,
            Success
        }

        public enum AppMode
        {
            Develop,
            Investigate,
            Test,
            Live
        }

        public enum AuthenticationStatus
        {
            Failed,

            Success,
        }

        public enum FeedbackType
        {
            ReportProblem,
            RequestFeature
        }

        public enum LoadingMode
        {
            Default,

            Information,

            Detail,

            Progress
        }

        /// <summary>
        /// Values run from least to most severe, so comparisons such as level &gt;= Warning depend
        /// on this order; insert new levels by severity.
        /// </summary>
        public enum LogLevel
        {
            Verbose,

            Debug,

            Information,

            Warning,

            Error,

            Fatal
        }

        public enum LogType
        {
            SchoolDebug,

            SchoolEvent,

            GeneralDebug,

            GeneralEvent,

            Base
        }

        public enum MessageMode
        {
            Default,

            Light,

            Dark
        }

        public enum MessageType
        {
            None,

            Info,

            Success,

            Warning,

            Error,

            Critical,

            Fatal
        }

        public enum NotificationType
        {
            Success,

            Information,

            Warning,

            Error
        }

        /// <summary>
        /// Outcomes of a login attempt; None is the default value before any attempt has been made.
        /// </summary>
        public enum SimsLoginType
        {
            None,

            ServerError,

            DatabaseOrUsernameOrPasswordError,

            Success,

            OtherErrors
        }

        public enum StepperPosition
        {
            First,

            Center,

            Last
        }

        public enum StepperState
        {
            ToDo,

            Doing,

            Done
        }

        /// <summary>
        /// Results an update check can report; if any of these values is persisted or compared
        /// numerically, add new codes at the end.
        /// </summary>
        public enum UpdaterResponseCodes
        {
            UpdatesFound,

            NoDirectory,

            NoUpdaterFiles,

            UpToDate,

            TimeOut,
            Disabled,
            UnexpectedError,
            UnknownError,
            Production
        }

        /// <summary>
        /// No is declared first, so an unset UserChoice defaults to No.
        /// </summary>
        public enum UserChoice
        {
            No,

            Yes
        }
    }
}
