using dalviNo.Models.Meetings;

namespace dalviNo.ViewParameters
{
    /// <summary>
    /// This class contains the parameters for the OAuthWebView.
    /// </summary>
    public class OAuthWebViewParameters : ClosableViewParameters
    {
        /// <summary>
        /// This property contains the communicator.
        /// </summary>
        public IOAuthCommunicator? Communicator;
    }
}
