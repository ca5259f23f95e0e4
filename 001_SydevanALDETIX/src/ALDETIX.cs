namespace Sydevan.ALDETIX
{
    #region Delegate

    /// <summary>
    /// Called when data is received.
    /// </summary>
    /// <param name="inData">Raw data.</param>
    public delegate void DataReceivedEvent(string inData);

    #endregion

    #region Enum

    /// <summary>
    /// Determines how to write to a file.
    /// </summary>
    public enum FileWriteMode
    {
        /// <summary>
        /// Writing waits rather than replacing or extending the existing file.
        /// </summary>
        Wait,

        Overwrite,

        Append
    }

    #endregion

    #region Interface

    /// <summary>
    /// Base interface for sources.
    /// </summary>
    public interface ISource
    {
        /// <summary>
        /// True between Start and Stop.
        /// </summary>
        bool IsStarted { get; }

        /// <summary>
        /// Starts source.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops source.
        /// </summary>
        void Stop();

        string Name { get; }

        string Info { get; }
    }

    /// <summary>
    /// Interface for data source.
    /// </summary>
    public interface IDataSource : ISource
    {
        /// <summary>
        /// Occurs when data is received.
        /// </summary>
        event DataReceivedEvent DataReceived;

        /// <summary>
        /// Gets whether source is also destination.
        /// </summary>
        bool IsTwoWay { get; }

        /// <summary>
        /// Meaningful when IsTwoWay is true, so replies can go back over the same connection the
        /// data came in on.
        /// </summary>
        IDataDestination Destination { get; }
    }

    /// <summary>
    /// Interface for destination.
    /// </summary>
    public interface IDataDestination
    {
        string Name { get; }

        /// <summary>
        /// Sends data to destination.
        /// </summary>
        /// <param name="data">Raw data.</param>
        void SendData(string data);

        /// <summary>
        /// Each element of datas is passed as one item to the destination; params lets callers list
        /// items directly or pass an existing object array.
        /// </summary>
        void SendMultiData(params object[] datas);
    }

    /// <summary>
    /// Interface for all action classes called in data handler rule.
    /// </summary>
    public interface IAction
    {
        void Action();
    }

    /// <summary>
    /// Interface for all dynamic base classes.
    /// </summary>
    public interface IDynamicBase
    {
        /// <summary>
        /// Shared across rules and actions, unlike RegExVariables, which belong to the current rule
        /// match.
        /// </summary>
        GlobalVariableDictionary GlobalVariables { get; set; }

        RegExVariableDictionary RegExVariables { get; set; }

        IDataSource DataSource { get; set; }

        /// <summary>
        /// The rule match that triggered this action.
        /// </summary>
        DataHandlerRuleMatch RuleMatch { get; set; }
    }

    #endregion
}
