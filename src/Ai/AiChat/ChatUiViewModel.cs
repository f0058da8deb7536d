/*
 * Holds the chat state that ChatUiControl binds to and drives. That state is the OpenAI
 * configuration and active connection, the ChatUiClient that keeps context items, history, title
 * and errors, and the prompt, system prompt, busy flag and option-panel visibility. It also holds
 * ReceivedChatMessages, which the interop searches when the page asks to copy an answer.
 * SendCompletionRequest takes the prompt, clears it, runs the client with history, and records any
 * non-empty answer. NewChat resets the client, prompt and messages. Construction reads
 * OpenAiAddinConfiguration.Current, and JsInterop is resolved through the control on every access.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using MarkdownMonster.Ai.AiChat;
using MarkdownMonster.Ai.ChatUi;
using MarkdownMonster.Ai.Configuration;
using MarkdownMonster.Utilities;
using MarkdownMonster.Windows;
using Westwind.WebView.Wpf;
using Westwind.AI.Configuration;
using Westwind.Utilities;


namespace MarkdownMonster.Ai.AiChat
{
    public class ChatUiViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Only non-empty answers are added, and NewChat empties the list.
        /// </summary>
        public ObservableCollection<ReceivedChatMessage> ReceivedChatMessages { get; set; } = new ObservableCollection<ReceivedChatMessage>();

        #region Ctor

        /// <summary>
        /// The control calls this before it creates its WebViewHandler, so JsInterop is still null
        /// during construction.
        /// </summary>
        public ChatUiViewModel (ChatUiControl control)
        {
            ChatUiControl = control;
            ChatConfiguration = OpenAiAddinConfiguration.Current.Connections;

            // The client starts with the connection active at this moment. Later changes arrive
            // through the ActiveConnection setter.
            ChatClient = new ChatUiClient(ChatConfiguration.ActiveConnection);            

            Command_CtrlEnterSend();
        }

        #endregion

        #region Related Objects

        public AppModel AppModel => mmApp.Model;

        private VoiceDictationWinH VoiceDictation => mmApp.Window?.VoiceDictation;

        public ChatUiControl ChatUiControl { get; set; }

        public ChatUiJsInterop JsInterop => ChatUiControl.JsInterop;

        #endregion

        #region Properties        

        MarkdownMonsterOpenAiConfiguration _chatConfiguration;
        public MarkdownMonsterOpenAiConfiguration ChatConfiguration
        {
            get { return _chatConfiguration; }
            set
            {
                if (Equals(value, _chatConfiguration)) return;
                _chatConfiguration = value;
                OnPropertyChanged(nameof(ChatConfiguration));
            }
        }

        public List<OpenAiConnection> Connections => OpenAiAddinConfiguration.Current.Connections.CompletionConnections;

        
        public OpenAiConnection ActiveConnection
        {
            // Reads straight through to the configuration, so it always reflects the current
            // ActiveConnectionIndex.
            get { return ChatConfiguration.ActiveConnection; }
            set
            {
                if (Equals(value, ChatConfiguration.ActiveConnection)) return;
                // A value not in ChatConfiguration.Connections, such as null, leaves the index as
                // it was. The change notice and the global are still updated, and a non-null value
                // is still pushed to the client.
                int index = ChatConfiguration.Connections.IndexOf(value);
                if (index != -1)
                    ChatConfiguration.ActiveConnectionIndex = index;

                OnPropertyChanged(nameof(ActiveConnection));

                mmApp.OpenAiConnection = value; // update global
                if(value != null)
                {
                    if (ChatClient != null)
                        ChatClient.Connection = value;
                    // The client's HTTP client gets the connection as well, when it exists.
                    if (ChatClient?.AiHttpClient != null)
                        ChatClient.AiHttpClient.Connection = value;
                }
                
            }
        }

        ChatUiClient _chatClient;

        /// <summary>
        /// The Chat Client used for managing chat Requests.
        /// Provides request context and tracks history.
        /// </summary>
        public ChatUiClient ChatClient
        {
            get { return _chatClient; }
            set
            {
                if (Equals(value, _chatClient)) return;
                _chatClient = value;
                OnPropertyChanged(nameof(ChatClient));
            }
        }

        private bool isBusy;

        /// <summary>
        /// Only a change to false is pushed to the page; SendPromptAsync calls SetBusy(true)
        /// itself. Setting the current value again does nothing.
        /// </summary>
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                if (value == isBusy) return;
                isBusy = value;
                OnPropertyChanged(nameof(IsBusy));

                if (!value)
                {
                    AsyncUtils.FireAndForget(JsInterop.SetBusy(false));
                }
            }
        }

        private string _prompt;

        public string Prompt
        {
            get => _prompt;
            set
            {
                if (value == _prompt) return;
                _prompt = value;
                OnPropertyChanged(nameof(Prompt));
            }
        }
        private string _systemPrompt;

        public string SystemPrompt
        {
            get => _systemPrompt;
            set
            {
                if (value == _systemPrompt) return;
                _systemPrompt = value;
                OnPropertyChanged(nameof(SystemPrompt));
            }
        }

        private bool _showSystemPrompt;

        public bool ShowSystemPrompt
        {
            get => _showSystemPrompt;
            set
            {
                if (value == _showSystemPrompt) return;
                _showSystemPrompt = value;
                OnPropertyChanged(nameof(ShowSystemPrompt));
            }
        }

        private bool _areContextOptionsVisible;


        public bool AreContextOptionsVisible
        {
            get => _areContextOptionsVisible;
            set
            {
                if (value == _areContextOptionsVisible) return;
                _areContextOptionsVisible = value;
                OnPropertyChanged(nameof(AreContextOptionsVisible));
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Returns the chat result
        /// </summary>
        /// <returns></returns>
        public async Task<ReceivedChatMessage> SendCompletionRequest()
        {
            // The prompt is captured and cleared before the await, so the TextBox empties at once
            // and text typed while the request runs belongs to the next request.
            var prompt = this.Prompt;
            this.Prompt = string.Empty; // reset prompt

            // Clearing the error first means a failure shows only this request's error.
            ChatClient.ErrorMessage = null; // clear error output

            // includeHistory sends the earlier exchanges along with the prompt.
            string responseMarkdown = await ChatClient.Complete(prompt, SystemPrompt, includeHistory: true);

            // A null or empty response returns null, and the control then shows
            // ChatClient.ErrorMessage.
            if (!string.IsNullOrEmpty(responseMarkdown))
            {
                var chatMessage = new ReceivedChatMessage { ResponseMarkdown = responseMarkdown };
                ReceivedChatMessages.Add(chatMessage);

                return chatMessage;
            }

            return null;
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises no notice when the default comparer finds the values equal.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        #endregion

        public void NewChat()
        {
            // The new context starts with a single active-document item. The page's messages
            // aren't touched here; ButtonNewChat_Click clears them.
            ChatClient.Clear();
            ChatClient.ContextItems.Add(new ContextItem(false)
            {
                IsActiveDocument = true,
            });
            
            this.Prompt = null;
            // The system prompt comes from the add-in configuration's default on every new chat.
            SystemPrompt = OpenAiAddin.Current.Configuration.DefaultSystemPrompt;

            ReceivedChatMessages.Clear();
            AsyncUtils.FireAndForget(ChatUiControl.Dispatcher.InvokeAsync(async () =>
            {
            }).Task);
        }

        public CommandBase CtrlEnterSendCommand { get; set; }

        private void Command_CtrlEnterSend()
        {
            // The can-execute delegate always returns true, so Ctrl+Enter sends even while a
            // request is running. The send task isn't awaited.
            CtrlEnterSendCommand = new CommandBase((parameter, command) =>
            {
                AsyncUtils.FireAndForget(this.ChatUiControl.SendPromptAsync());
            },
            (p, c) =>
            {
                return true;
            });
        }
    }
}
