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
            Success,

            // Other names callers use, sharing the number of the member they name.
            Failed = Error
        }

        public enum AppMode
        {
            Develop,
            Investigate,
            Test,
            Live,

            // Other names callers use, sharing the number of the member they name.
            Debug = Develop,
            Dev = Develop,
            Testing = Test,
            TestDemo = Test
        }

        public enum AuthenticationStatus
        {
            Failed,

            Success,
        }

        public enum FeedbackType
        {
            ReportProblem,
            RequestFeature,

            // Other names callers use, sharing the number of the member they name.
            Issue = ReportProblem,
            ISSUE = ReportProblem,
            Bug = ReportProblem,
            BugReport = ReportProblem,
            Error = ReportProblem,
            Problem = ReportProblem,
            ReportAProblem = ReportProblem,
            ThirdPartyFeedback = ReportProblem,
            Suggestion = RequestFeature,
            SuggestAFeature = RequestFeature,
            Feedback = RequestFeature
        }

        public enum LoadingMode
        {
            Default,

            Information,

            Detail,

            Progress,

            None,

            // Other names callers use, sharing the number of the member they name.
            Loading = Default,
            Simple = Default,
            Spinner = Default,
            Moon = Default,
            OverlayWithBackground = Default,
            List = Default,
            Local = Default,
            PartialView = Default,
            Long = Default,
            IsShow = Default,
            MAIN = Default,
            Full = Detail,
            FULL = Detail,
            Indeterminate = Information,
            Percentage = Progress,
            ProgressBar = Progress,
            NONE = None,
            IsHide = None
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

            Fatal,

            // Other names callers use, sharing the number of the member they name.
            Trace = Verbose,
            FULL = Verbose,
            Warn = Warning,
            WARN = Warning,
            WARNING = Warning,
            ERROR = Error,
            Critical = Fatal,
            FATAL = Fatal,
            Severe = Error
        }

        public enum LogType
        {
            SchoolDebug,

            SchoolEvent,

            GeneralDebug,

            GeneralEvent,

            Base,

            All,

            // Other names callers use, sharing the number of the member they name.
            Debug = SchoolDebug,
            Event = SchoolEvent,
            General = GeneralEvent
        }

        public enum MessageMode
        {
            Default,

            Light,

            Dark,

            Action,
            Add,

            // Other names callers use, sharing the number of the member they name.
            Normal = Default,
            None = Default
        }

        public enum MessageType
        {
            None,

            Info,

            Success,

            Warning,

            Error,

            Critical,

            Fatal,

            NoColor,

            // Other names callers use, sharing the number of the member they name.
            Default = None,
            INFO = Info,
            Information = Info,
            Help = Info,
            Process = Info,
            SUCCESS = Success,
            Confirm = Success,
            Confirmation = Success,
            ERROR = Error,
            Exception = Error,
            Failed = Error,
            ConnectingToSims = Info,
            HIGHLIGHT = Info,
            Loading = Info
        }

        public enum NotificationType
        {
            Success,

            Information,

            Warning,

            Error,

            // Other names callers use, sharing the number of the member they name.
            Info = Information,
            Critical = Error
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

            OtherErrors,

            // Other names callers use, sharing the number of the member they name.
            Unknown = None,
            InvalidServerName = ServerError,
            InvalidLogin = DatabaseOrUsernameOrPasswordError,
            Error = OtherErrors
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
            Production,

            ExecutableMissingWhenDebug,
            InvalidProxy,

            // Other names callers use, sharing the number of the member they name.
            HasNewVersion = UpdatesFound,
            UpdateAvailable = UpdatesFound,
            AlreadyUpdated = UpToDate,
            IsDisabled = Disabled,
            ExecutableMissing = NoDirectory,
            NoRemoteFile = NoDirectory,
            UpdaterFilesMissing = NoUpdaterFiles,
            NoLocalFile = NoUpdaterFiles,
            ProcessCannotStarted = UnexpectedError,
            WasNotTested = UnknownError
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
