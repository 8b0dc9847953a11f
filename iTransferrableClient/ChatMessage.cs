using GroupLab.iNetwork;
namespace iTransferrableClient
{
    /// <summary>
    /// Chat text paired with its sender's name, carried as one field of a "ChatMessage" message so
    /// both travel together.
    /// </summary>
    public class ChatMessage : ITransferable
    {
        private string _username;
        private string _message;

        public ChatMessage(string username, string message)
        {
            _username = username;
            _message = message;
        }
        /// <summary>
        /// This is a constructor used by iNetwork to construct the message when it is received 
        /// at the receiving end.  
        /// </summary>
        public ChatMessage(NetworkStreamInfo info)
        {
            // Keys must match those written in GetStreamData; a renamed key on one side leaves the
            // other reading a different field.
            _username = info.GetString("user");
            _message = info.GetString("message");
        }
        /// <summary>
        ///  This method is used by iNetwork to serialize the contents of the message class 
        ///  so that it can be transferred through a network. 
        /// </summary>
        public void GetStreamData(NetworkStreamInfo info)
        {
            // Writes the same two keys the receiving constructor reads, "user" then "message".
            info.AddValue("user", _username);
            info.AddValue("message", _message);

        }
        /// <summary>
        /// Gets the username of who sent the message.
        /// </summary>
        public string GetUsername()
        {
            return _username;
        }
        /// <summary>
        /// Gets the message that was sent.
        /// </summary>
        public string GetMessage()
        {
            return _message;
        }

    }
}
