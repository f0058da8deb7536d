using Microsoft.Web.WebView2.Wpf;
using System;
using System.Linq;
using System.Threading.Tasks;
using Westwind.WebView.Wpf;


namespace MarkdownMonster.Ai.AiChat
{
    /// <summary>
    /// Its public methods are callable from the page through the "dotnet" host object. Calls into
    /// the page target window.chatUi.
    /// </summary>
    public class ChatUiJsInterop : BaseJavaScriptInterop
    {
        #region Constructor

        public ChatUiJsInterop(WebView2 webBrowser, string baseInvocationTarget = "window.chatUi")
            : base(webBrowser, baseInvocationTarget)
        {
        }
        #endregion

        #region Properties

        /// <summary>
        /// Pointer back to the WPF chat control
        /// </summary>
        public ChatUiControl ChatUiControl { get; set; }


        /// <summary>
        /// The chat view model
        /// </summary>
        public ChatUiViewModel Model { get; set; }

        #endregion

        #region Calls into the page

        /// <summary>
        /// Adds a message to the page: the user's prompt, or an assistant answer whose Copy button
        /// sends <paramref name="id"/> back to CopyAsMarkdownCallback.
        /// </summary>
        public Task AddMessage(string html, bool isAssistant, string id)
        {
            return InvokeAsync("addMessage", html, isAssistant, id);
        }

        /// <summary>
        /// Removes all messages from the page.
        /// </summary>
        public Task ClearMessages()
        {
            return InvokeAsync("clearMessages");
        }

        /// <summary>
        /// Shows or hides the page's busy indicator.
        /// </summary>
        public Task SetBusy(bool busy)
        {
            return InvokeAsync("setBusy", busy);
        }
        #endregion

        #region JavaScript Callbacks

        /// <summary>
        /// Copies the givne message as markdown to the clipboard
        /// </summary>
        /// <returns></returns>
        public Task<bool> CopyAsMarkdownCallback(string id)
        {
            if (string.IsNullOrEmpty(id))
                return Task.FromResult(false);

            // Only messages in the current ReceivedChatMessages list are found. After NewChat
            // clears the list, ids from an earlier chat return false.
            var chatMessage = Model.ReceivedChatMessages.FirstOrDefault(itm => itm.Id == id);
            if (chatMessage != null)
            {
                ClipboardHelper.SetText(chatMessage.ResponseMarkdown, true);
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }
        #endregion

        #region Error Handling

        public string ErrorMessage { get; set; }

        /// <summary>
        /// Clears the error message.
        /// </summary>
        protected void SetError()
        {
            SetError(null);
        }

        /// <summary>
        /// Appends the given message to the error message,
        /// or clears the error message if the message is null.
        /// </summary>
        /// <param name="message"></param>
        protected void SetError(string message)
        {
            if (message == null)
            {
                ErrorMessage = string.Empty;
                return;
            }

            // Messages are appended with no separator; passing null clears them instead.
            ErrorMessage += message;
        }

        /// <summary>
        /// Sets the error message based on an exception.
        /// </summary>
        /// <param name="ex"></param>
        protected void SetError(Exception ex, bool checkInner = false)
        {
            if (ex == null)
            {
                ErrorMessage = string.Empty;
                return;
            }
            var exception = ex;
            // With checkInner the innermost exception's message is used. Either way the message
            // replaces the existing text rather than appending to it.
            if (checkInner)
                exception = exception.GetBaseException();

            ErrorMessage  = exception.Message;
        }

        #endregion
    }
}
