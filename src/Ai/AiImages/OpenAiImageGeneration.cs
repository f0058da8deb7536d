using MarkdownMonster;
using MarkdownMonster.Ai.AiImages;
using MarkdownMonster.Ai.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Westwind.Utilities;
using Westwind.AI.Configuration;
using System.Net;
using Westwind.AI.Chat;
using System.Net.Http;
using System.Threading;

namespace MarkdownMonster.Ai.AiImages
{

    public class OpenAiImageGeneration
    {
        /// <summary>
        /// OpenAI Connection configuration. This includes the HttpClient and APIKey for the connection.
        /// </summary>
        public OpenAiConnection Connection { get; set; }


        /// <summary>
        /// Connection configuration object
        /// </summary>
        public OpenAiConnectionConfiguration Configuration { get; set; }        


        /// <summary>
        /// Optional HTTP Proxy that can be passed to the API HttpClient
        /// </summary>
        public WebProxy Proxy { get; set; }
        

        /// <summary>
        /// Signals the request was canceled, so final messages can be ignored.
        /// </summary>
        public bool IsCanceled { get; private set; } 

        /// <summary>
        /// The client application name passed to the HTTP User-Agent header. This is used to identify the application making the request.
        /// Defaults to the Markdown Monster constant 'MarkdownMonster.Constants.AiApplicationName'
        /// </summary>
        public string ApplicationName { get; set; } = mmApp.Constants.AiApplicationName;
       
        /// <summary>
        /// The timeout for the image generation request. Defaults to 5 minutes.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(5);


        public OpenAiImageGeneration(OpenAiConnection connection)
        {
            Connection = connection;
        }

        /// <summary>
        /// Builds the AI client and image-generation request for the prompt.
        /// When a ReferenceImage carries binary content, it is embedded in the
        /// request as a base64 data URI. File-path reference images are passed by path.
        /// </summary>
        internal (Westwind.AI.Images.OpenAiImageGeneration client, Westwind.AI.Images.ImagePrompt prompt)
            CreateRequest(ImagePrompt prompt, CancellationToken cancellationToken = default)
        {
            // Reference images alone are rejected. A prompt must say how to use them.
            if (prompt.ReferenceImages.Count > 0 && string.IsNullOrWhiteSpace(prompt.Prompt))
            {
                throw new InvalidOperationException("Enter a prompt describing how to use the reference images.");
            }

            var imagePrompt = new Westwind.AI.Images.ImagePrompt()
            {
                Prompt = prompt.Prompt,
                Model = Connection.ModelId,

                ImageSize = prompt.ImageSize,
                ImageQuality = prompt.ImageQuality,
                ImageBackground = prompt.ImageBackground
            };

            foreach (var referenceImage in prompt.ReferenceImages)
            {
                // Binary content takes precedence over FilePath. Such images are embedded as a
                // base64 data URI, so their files need not exist.
                if (referenceImage.BinaryContent != null)
                {
                    imagePrompt.BaseImages.Add(HtmlUtils.BinaryToEmbeddedBase64(
                        referenceImage.BinaryContent, referenceImage.MediaType));
                }
                else
                {
                    // The file is checked here, when the request is built, so a missing reference
                    // fails before any HTTP call.
                    if (!System.IO.File.Exists(referenceImage.FilePath))
                    {
                        throw new InvalidOperationException(
                            $"The reference image '{referenceImage.ToolTip}' is no longer available. Remove it from the prompt.");
                    }

                    imagePrompt.BaseImages.Add(referenceImage.FilePath);
                }
            }

            var client = Connection.GetImageGenerationClient();
            client.AiHttpClient.ApplicationName = ApplicationName;
            client.AiHttpClient.Proxy = Proxy;
            client.AiHttpClient.Timeout = Timeout;

            var imageCount = prompt.ImageCount;
            // The hook is installed only when it has work to do: several images requested, or a
            // token that can actually cancel. A single image without cancellation sends the
            // request JSON unchanged.
            if (imageCount != 1 || cancellationToken.CanBeCanceled)
            {
                client.AiHttpClient.OnBeforeRequestSent = (httpClient, json) =>
                {
                    // pre-flight cancellation check
                    cancellationToken.ThrowIfCancellationRequested();
                    // Disposing the HttpClient on cancellation aborts a request already in flight,
                    // which the pre-flight check alone cannot do.
                    cancellationToken.Register(() => httpClient.Dispose());

                    // Cancellation may be the only reason the hook exists, so a single image skips
                    // the JSON rewrite.
                    if (imageCount == 1)
                    {
                        return json;
                    }

                    var requestJson = JObject.Parse(json);
                    // Sets or overwrites the image count in the request body. With ImageCount 3,
                    // the payload gains "n": 3.
                    requestJson["n"] = imageCount;

                    return requestJson.ToString();
                };
            }

            return (client, imagePrompt);
        }


        /// <summary>
        /// This method iterates over the file list and removes any file that is not
        /// linked to an existing prompt history entry. It also reconciles history entries
        /// whose files are missing by re-downloading them from the endpoint.
        /// </summary>
        public async void CleanupDownloadedImages(ImagePrompt activePrompt = null)
        {
            try
            {
                // The folder is created first so GetFiles has a directory to enumerate.
                var imagePath = ImageStoragePath;
                if (!Directory.Exists(imagePath))
                {
                    Directory.CreateDirectory(imagePath);
                }

                var recentImages = OpenAiAddinConfiguration.Current.RecentImagePrompts;

                // First, delete all files that are not in the recent image prompts list
                var files = Directory.GetFiles(imagePath, "*.png");
                // A cached file survives only if some history entry's ImageFileName matches its file
                // name exactly.
                foreach (var file in files)
                {
                    var fname = Path.GetFileName(file);
                    var historyItem = recentImages.FirstOrDefault(p => p.ImageFileName == fname);   
                    if (historyItem == null)
                    {
                        File.Delete(file);
                        continue;
                    }
                }

                // Now, before removing prompts from the recent image prompts list
                // we need to check if any reference images are in use, and if so
                // remove them before removing the prompt from the recent image prompts list.
                ReferenceImage.DeleteUnusedFiles(recentImages.Append(activePrompt));


                // Next, also remove any prompts in the recent image prompts list
                // that no longer have a valid file, and if the file is missing
                // try to re-download it from Image CDN
                var removePrompts = new List<ImagePrompt>();
                foreach (var prompt in recentImages)
                {
                    // An entry with no file name, or with a file missing from the cache, gets a
                    // download attempt. It is removed only if that download fails.
                    if ( string.IsNullOrEmpty(prompt.ImageFileName) || 
                        (!string.IsNullOrEmpty(prompt.ImageFileName) && !File.Exists(prompt.ImageFilePath)))
                    {      
                        // download the file to cache
                        var success =  await prompt.DownloadImageToFile();
                        if (!success)
                        {
                            removePrompts.Add(prompt);                        
                        }
                    }
                }

                // Remove the prompts that could not be re-downloaded
                for (var i = removePrompts.Count - 1; i > -1; i--)
                {
                    recentImages.Remove(removePrompts[i]);
                }

                var addinConfig = OpenAiAddinConfiguration.Current;
                // Trimming keeps the first MaxSavedImageCount entries. With 25 entries and a maximum
                // of 20, the last 5 are dropped. Their image files were kept by the cleanup above and
                // are only deleted on a later run.
                if (addinConfig.RecentImagePrompts.Count > addinConfig.MaxSavedImageCount)
                {
                    addinConfig.RecentImagePrompts = new System.Collections.ObjectModel.ObservableCollection<ImagePrompt>(addinConfig.RecentImagePrompts
                        .Take(addinConfig.MaxSavedImageCount));
                }

                addinConfig.Write();
            }
            catch (Exception ex)
            {
                // An exception in an async void method would crash the application, so it is
                // kept as the error message instead.
                SetError(ex);
            }
        }

        public async Task<byte[]> DownloadImage(string url)
        {
            return await HttpClientUtils.DownloadBytesAsync(url);
        }



        #region Error

        public string ErrorMessage { get; set; }

        protected void SetError()
        {
            // "CLEAR" and null reset the message instead of being appended.
            SetError("CLEAR");
        }

        protected void SetError(string message)
        {
            if (message == null || message == "CLEAR")
            {
                ErrorMessage = string.Empty;
                return;
            }

            // Messages accumulate until cleared.
            ErrorMessage += message;
        }

        protected void SetError(Exception ex, bool checkInner = false)
        {
            if (ex == null)
            {
                ErrorMessage = string.Empty;
                return;
            }

            var exception = ex;
            if (checkInner)
            {
                // With checkInner set, the innermost exception's message is reported.
                exception = exception.GetBaseException();
            }

            // An exception replaces any accumulated message rather than appending to it.
            ErrorMessage = exception.Message;
        }

        /// <summary>
        /// Shared Storage Path for all Downloaded Images
        /// </summary>
        public static string ImageStoragePath = Path.Combine(mmApp.Configuration.CommonFolder, "OpenAiAddin", "Images");

        #endregion
    }
}
