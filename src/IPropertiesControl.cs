using NationalInstruments.Security.Authentication.Client;
namespace JallaVik
{
    /// <summary>
    /// Event handler for when the principal in the properties control has been marked as changed.
    /// </summary>
    /// <param name="sender">The sender of the message.</param>
    /// <param name="args">The event args (Empty)</param>
    public delegate void PrincipalChangedHandler(object sender, System.EventArgs args);

    /// <summary>
    /// Event handler for When the properties control resolves an error.
    /// </summary>
    /// <param name="sender">The sender of the message.</param>
    /// <param name="args">The event args (Empty)</param>
    public delegate void ErrorResolvedHandler(object sender, System.EventArgs args);

    /// <summary>
    /// Event handler for when the properties control reports an error.
    /// </summary>
    /// <param name="sender">The sender of the message.</param>
    /// <param name="args">The error event args</param>
    public delegate void OnErrorEventHandler(object sender, OnErrorEventArgs args);

    /// <summary>
    /// The message of an error that a properties control reports.
    /// </summary>
    public class OnErrorEventArgs : System.EventArgs
    {
        public OnErrorEventArgs(string errorMsg)
        {
            ErrorMsg = errorMsg;
        }

        public string ErrorMsg { get; private set; }
    }


    /// <summary>
    /// Generic encapsulation of sub-properties controls. All sub-properties controls implement this interface.
    /// </summary>
    public interface IPropertiesControlBase<PrincipalT> where PrincipalT : Principal
    {
        #region Methods

        /// <summary>
        /// Initializes the control with the given input instance.
        /// </summary>
        /// <param name="p">The principal to use for initialization.</param>
        /// <param name="hasGetDB">True, if properties database supports GET transactions</param>
        /// <param name="hasSetDB">True, if properties database supports SET transactions.</param>
        /// <param name="isNew">True, if principal has been created in the frontend.</param>
        /// <param name="db">A reference to the authentication database in the back end.</param>
        void Init(PrincipalT p, bool hasGetDB, bool hasSetDB, bool isNew, Models.IAuthDB db);
       
        #endregion

        #region Events

        /// <summary>
        /// Occurs when an error in the properties control should be handled by the parent control.
        /// </summary>
        event OnErrorEventHandler OnError;

        /// <summary>
        /// Occurs after an error in the properties control has been resolved.
        /// </summary>
        event ErrorResolvedHandler ErrorResolved;

        /// <summary>
        /// Occurs whenever the given principal has been marked as changed.
        /// </summary>
        event PrincipalChangedHandler PrincipalChanged;

        #endregion
    }
}
