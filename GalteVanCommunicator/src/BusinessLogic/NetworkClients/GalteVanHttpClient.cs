using System.Buffers;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Web;
using GalteVan.Communicator.BusinessLogic.Converters.Json;
using GalteVan.Communicator.BusinessLogic.Extensions;
using GalteVan.Communicator.BusinessLogic.Models;
using GalteVan.Communicator.BusinessLogic.Models.CallsJournal;
using GalteVan.Communicator.BusinessLogic.Models.Chats;
using GalteVan.Communicator.BusinessLogic.Models.History;
using GalteVan.Communicator.BusinessLogic.Models.Notifications;
using GalteVan.Communicator.BusinessLogic.Models.Settings;
using GalteVan.Communicator.BusinessLogic.Services;
using GalteVan.Communicator.BusinessLogic.Streams;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.NetworkClients;

/// <summary>
/// Implements methods to send requests to GalteVan server
/// </summary>
public class GalteVanHttpClient
{
    private const int DEFAULT_REQUEST_TIMEOUT_SECONDS = 20;
    private const int HTTPCLIENT_TIMEOUT_SECONDS = 1800; // 30 minutes
    private const int HISTORY_LONG_POLLING_TIMEOUT = 180;
    private const string TELEPHONY_SESSION_URL = "telephony/request_session";
    private const int CHAT_LIST_SORT = 8;

    private readonly FintezaCookieService m_fintezaCookieService;
    private readonly ILogger m_logger;
    private string m_host;
    private string m_baseUrl;
    private int m_build;
    private long m_requestId;
    private readonly object m_httpClientLock;
    private HttpClient m_httpClient;
    private HttpClientHandler m_httpClientHandler;
    private CancellationTokenSource m_logoutTokenSource;

    public GalteVanHttpClient(FintezaCookieService fintezaCookieService, ILogger<GalteVanHttpClient> logger)
    {
        m_fintezaCookieService = fintezaCookieService;
        m_logger = logger;
        m_httpClientLock = new object();
        (m_httpClient, m_httpClientHandler, m_logoutTokenSource) = CreateHttpClient();
    }

    /// <summary>
    /// Set new host address and build number for GalteVan server
    /// </summary>
    public void SetHost(string host)
    {
        if (!string.IsNullOrEmpty(m_host) && m_host != host)
        {
            DisposeHttpClient();
        }

        m_host = host;
        m_baseUrl = "https://" + host;
        CheckTestServerHost();
    }

    public void SetBuild(int build)
    {
        m_build = build;
        var (httpClient, _, _) = GetHttpClient();
        TrySetUserAgent(httpClient, m_build);
    }

    /// <summary>
    /// Authenticates in GalteVan using provided username and password
    /// </summary>
    public async Task<ActionResult<LoginResult>> AuthenticateAsync(string username, string password, CancellationToken cancellationToken, string otp = null)
    {
        if (MainThread.IsMainThread)
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис

        var requestId = Interlocked.Increment(ref m_requestId);
        var fullUrl = m_baseUrl + "/server/login";

        try
        {
            var postData = new List<KeyValuePair<string, string>>
            {
                new("login", username),
                new("password", password)
            };
            if (!string.IsNullOrEmpty(otp))
            {
                postData.Add(new("otp", otp));
            }

            using var content = new FormUrlEncodedContent(postData);
            m_logger?.LogTrace($"Begin POST request '{requestId}' to '{fullUrl}'.");
            if (!Uri.TryCreate(fullUrl, UriKind.RelativeOrAbsolute, out var uri))
            {
                return ActionResult<LoginResult>.Error("Incorrect host name");
            }

            var (httpClient, httpClientHandler, _) = GetHttpClient();
            HttpResponseMessage response;
            try
            {
                response = await httpClient.PostAsync(uri, content, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                m_logger?.LogError("Authentication was cancelled");
                return ActionResult<LoginResult>.Error("Authentication was cancelled");
            }
            catch (HttpRequestException httpRequestException)
            {
                var message = httpRequestException.InnerException?.Message ?? httpRequestException.Message;
                m_logger?.LogError($"Failed to connect to GalteVan server. {message}");
                if (httpRequestException.InnerException is System.Net.Sockets.SocketException socketException)
                {
                    if (socketException.SocketErrorCode == System.Net.Sockets.SocketError.AccessDenied)
                        return ActionResult<LoginResult>.Error("Access denied. Check the firewall");
                    else
                        return ActionResult<LoginResult>.Error(socketException.Message, "HTTP request error");
                }
                else
                    return ActionResult<LoginResult>.Error("Server is unavailable");
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    return LogAndGetActionResultError<LoginResult>(requestId, response, "server/login");
                }

                await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                LoginResult loginResult = null;
                try
                {
                    loginResult = await JsonSerializer.DeserializeAsync(responseStream, AppJsonSerializerContext.GalteVan.LoginResult, cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException jsonException)
                {
                    m_logger.LogError(jsonException, "Failed to parse login result");
                }
                loginResult ??= new LoginResult { Error = "Failed to login" };

                loginResult.StatusCode = response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    loginResult.Cookies = httpClientHandler.CookieContainer.GetCookies(new Uri(m_baseUrl)).Cast<Cookie>().ToArray();
                }

                m_logger?.LogTrace($"Finish POST request '{requestId}' to '{fullUrl}'.");
                return ActionResult<LoginResult>.Success(loginResult);
            }
        }
        catch (Exception exception)
        {
            return LogAndGetActionResultError<LoginResult>(requestId, "server/login", exception);
        }
    }

    /// <summary>
    /// Sign out of GalteVan
    /// </summary>
    public async Task LogoutAsync()
    {
        if (MainThread.IsMainThread)
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис

        var requestId = Interlocked.Increment(ref m_requestId);
        var fullUrl = m_baseUrl + "/server/logout";

        m_logger.LogTrace($"Begin POST request '{requestId}' to '{fullUrl}'.");
        var (httpClient, httpClientHandler, _) = GetHttpClient();

        if (Uri.TryCreate(fullUrl, UriKind.RelativeOrAbsolute, out var uri))
        {
            try
            {
                await httpClient.PostAsync(uri, null).ConfigureAwait(false);
            }
            catch (HttpRequestException httpRequestException)
            {
                m_logger?.LogError("Failed to connect to GalteVan server. " + httpRequestException.Message);
            }
        }

        lock (m_httpClientLock)
        {
            m_httpClient = null;
            m_httpClientHandler = null;
            m_logoutTokenSource.Cancel();
        }

        try
        {
            httpClient?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to dispose HTTP client. " + ex.Message);
        }

        try
        {
            httpClientHandler?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to dispose HTTP client handler. " + ex.Message);
        }
    }

    public void SetAuthenticationCookie(string cookieName, string cookieValue)
    {
        var (_, httpClientHandler, _) = GetHttpClient();
        httpClientHandler?.CookieContainer.Add(new Cookie(cookieName, cookieValue, null, new Uri(m_baseUrl).Host));
    }

    /// <summary>
    /// Gets info about users and groups
    /// </summary>
    public async Task<ActionResult<User[]>> GetUsersAsync(CancellationToken cancellationToken)
    {
        // Users
        var url = "server/users/list?team=2&photo=&level=2&filter=users,groups,departments&items=&extended=3";

        var httpResponse = await GetAsync<User[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    public async Task<ActionResult<UserShort>> GetUsersShortAsync(long userId, CancellationToken cancellationToken)
    {
        var url = $"server/users/list?level=1&photo=&extended=1&users={userId}";
        var response = await GetAsync<UserShort[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        if (response.IsSuccess && response.Result.Length != 0)
        {
            return ActionResult<UserShort>.Success(response.Result[0]);
        }

        return ActionResult<UserShort>.Error(response.FullMessage, response.ShortMessage);
    }

    /// <summary>
    /// Downloads binary content to specified stream
    /// </summary>
    public async Task<ActionResult> DownloadFileAsync(string url, Stream stream, CancellationToken cancellationToken)
    {
        var requestId = Interlocked.Increment(ref m_requestId);
        var relativeUrl = url?.TrimStart('/') ?? "";
        var fullUrl = m_baseUrl + "/" + relativeUrl;
        try
        {
            m_logger.LogTrace($"Begin GET request '{requestId}' to '{fullUrl}'.");
            var (httpClient, _, logoutCancellationToken) = GetHttpClient();
            using var aggregatedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, logoutCancellationToken);

            using var httpResponse = await httpClient.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead, aggregatedTokenSource.Token).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                return LogAndGetActionResultError(requestId, httpResponse, relativeUrl);
            }

            await httpResponse.Content.CopyToAsync(stream, aggregatedTokenSource.Token).ConfigureAwait(false);
            m_logger.LogTrace($"Finish GET request '{requestId}' to '{fullUrl}'.");
            return ActionResult.Success();
        }
        catch (Exception exception)
        {
            return LogAndGetActionResultError(requestId, relativeUrl, exception);
        }
    }

    /// <summary>
    /// Gets bytes of photo for specified user
    /// </summary>
    public async Task<ActionResult<byte[]>> DownloadPhotoAsync(long userId, long photoId, CancellationToken cancellationToken)
    {
        var url = $"server/users/photo/{userId}/{photoId}";
        var result = await DownloadFileAsync(url, cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Downloads chat attachment content
    /// </summary>
    public async Task<ActionResult<byte[]>> DownloadFileAsync(string url, CancellationToken cancellationToken)
    {
        if (MainThread.IsMainThread)
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис
            
        var requestId = Interlocked.Increment(ref m_requestId);
        var relativeUrl = url?.TrimStart('/') ?? "";
        var fullUrl = m_baseUrl + "/" + relativeUrl;
        try
        {
            m_logger.LogTrace($"Begin GET request '{requestId}' to '{fullUrl}'.");
            var (httpClient, _, logoutCancellationToken) = GetHttpClient();
            using var aggregatedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, logoutCancellationToken);

            using var httpResponse = await httpClient.GetAsync(fullUrl, HttpCompletionOption.ResponseHeadersRead, aggregatedTokenSource.Token).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                return LogAndGetActionResultError<byte[]>(requestId, httpResponse, relativeUrl);
            }

            var result = await httpResponse.Content.ReadAsByteArrayAsync(aggregatedTokenSource.Token).ConfigureAwait(false);
            m_logger.LogTrace($"Finish GET request '{requestId}' to '{fullUrl}'.");
            return ActionResult<byte[]>.Success(result);
        }
        catch (Exception exception)
        {
            return LogAndGetActionResultError<byte[]>(requestId, relativeUrl, exception);
        }
    }

    /// <summary>
    /// Downloads content to specified stream of chat attachment preview
    /// </summary>
    public Task<ActionResult> DownloadChatAttachmentPreviewAsync(long attachmentId, Stream stream, CancellationToken cancellationToken)
    {
        var url = $"/chat/preview/{attachmentId}";
        return DownloadFileAsync(url, stream, cancellationToken);
    }

    /// <summary>
    /// Requests chats list
    /// </summary>
    public async Task<ActionResult<ChatListItem[]>> GetChatsListAsync(DateTime from, DateTime to, int count, string keyword, bool loadLastMessage, CancellationToken cancellationToken)
    {
        var url = $"chat/list?count={count}&keyword={HttpUtility.UrlEncode(keyword)}&dt_from={(from != DateTime.MinValue ? from.ToFileTimeUtc() : 0)}&dt_to={to.ToFileTimeUtc()}&last_message={(loadLastMessage ? 1 : 0)}&sort={CHAT_LIST_SORT}";
        var httpResponse = await GetAsync<ChatListItem[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    /// <summary>
    /// Sends a chat message
    /// </summary>
    public async Task<ActionResult<ChatCommandResponse>> SendChatMessageAsync(long chatId, string message, long lastTid, CancellationToken cancellationToken)
    {
        var postData = new[]
        {
            KeyValuePair.Create("dialog_id", chatId.ToString()),
            KeyValuePair.Create("message", message),
            KeyValuePair.Create("last_tid", lastTid.ToString()),
        };

        var response = await PostAsync<ChatCommandResponse>("chat/send", postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS, true).ConfigureAwait(false);
        return response;
    }

    public async Task<ActionResult<SendChatFileResponse[]>> SendChatFilesAsync(long chatId, long lastTid, IEnumerable<SendFile> files, CancellationToken cancellationToken, int timeout = DEFAULT_REQUEST_TIMEOUT_SECONDS)
    {
        if (MainThread.IsMainThread)
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис

        var fileStreams = new List<Stream>();
        var requestId = Interlocked.Increment(ref m_requestId);
        var relativeUrl = "chat/send";
        var fullUrl = m_baseUrl + "/" + relativeUrl;

        try
        {
            m_logger?.LogTrace($"Begin POST request '{requestId}' to '{fullUrl}'.");
            var boundary = "---------------------------" + Guid.NewGuid();
            var formData = new MultipartFormDataContent(boundary)
            {
                { new StringContent(chatId.ToString()), "dialog_id" },
                { new StringContent(lastTid.ToString()), "last_tid" }
            };
            formData.HeaderEncodingSelector = (string headerName, HttpContent _) => Encoding.UTF8;

            foreach (var file in files)
            {
                var stream = file.Content == null ? new FileStream(file.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) as Stream : new MemoryStream(file.Content, false);
                var uploadStream = new SubStream(stream, 0, stream.Length);
                fileStreams.Add(uploadStream);

                var streamContent = new StreamContent(uploadStream);
                if (!string.IsNullOrEmpty(file.ContentType))
                {
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType);
                }
                else
                {
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(@"application/octet-stream");
                }
                streamContent.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("form-data");
                streamContent.Headers.ContentDisposition.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("name", "\"attachments\""));
                var fileName = Path.GetFileName(file.FullPath) ?? file.FileName;
                streamContent.Headers.ContentDisposition.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("filename", "\"" + fileName + "\""));
                formData.Add(streamContent);
            }

            formData.Headers.ContentType?.Parameters.Clear();
            formData.Headers.ContentType?.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("boundary", boundary));
            var (httpClient, _, logoutCancellationToken) = GetHttpClient();
            using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            using var aggregatedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                [ cancellationToken, logoutCancellationToken, timeoutCancellationTokenSource.Token ]);
            using var httpResponse = await httpClient.PostAsync(fullUrl, formData, aggregatedTokenSource.Token).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, httpResponse, relativeUrl);
            }

            await using var responseStream = await httpResponse.Content.ReadAsStreamAsync(aggregatedTokenSource.Token).ConfigureAwait(false);
            var deserializeType = AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(SendChatFileResponse[])) as System.Text.Json.Serialization.Metadata.JsonTypeInfo<SendChatFileResponse[]>;
            var parsedResponse = await JsonSerializer.DeserializeAsync(responseStream, deserializeType, aggregatedTokenSource.Token).ConfigureAwait(false);
            m_logger?.LogTrace($"Finish POST request '{requestId}' to '{fullUrl}'.");
            return ActionResult<SendChatFileResponse[]>.Success(parsedResponse);
        }
        catch (OperationCanceledException ex)
        {
            return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, relativeUrl, ex);
        }
        catch (Exception exception)
        {
            return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, relativeUrl, exception);
        }
        finally
        {
            foreach (var stream in fileStreams)
            {
                stream.Dispose();
            }
        }
    }

    public async Task<ActionResult<SendChatFileResponse[]>> SendChatFilesAsync(long chatId, 
        long lastTid, 
        IEnumerable<SendStream> sendStreams,
        CancellationToken cancellationToken, 
        int timeout = DEFAULT_REQUEST_TIMEOUT_SECONDS)
    {
        if (MainThread.IsMainThread)
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис

        var requestId = Interlocked.Increment(ref m_requestId);
        var relativeUrl = "chat/send";
        var fullUrl = m_baseUrl + "/" + relativeUrl;

        try
        {
            m_logger?.LogTrace($"Begin POST request '{requestId}' to '{fullUrl}'.");
            var boundary = "---------------------------" + Guid.NewGuid();
            var formData = new MultipartFormDataContent(boundary)
            {
                { new StringContent(chatId.ToString()), "dialog_id" },
                { new StringContent(lastTid.ToString()), "last_tid" }
            };

            foreach (var sendStream in sendStreams)
            {
                // формируем SubStream, чтобы удалить указатель stream.Position
                var uploadStream = new SubStream(sendStream.Stream, 0, sendStream.Stream.Length);
                var streamContent = new StreamContent(uploadStream);
                if (!string.IsNullOrEmpty(sendStream.ContentType))
                {
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(sendStream.ContentType);
                }
                else
                {
                    streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(@"application/octet-stream");
                }

                formData.Add(streamContent, "attachments", Path.GetFileName(sendStream.Name));
            }

            formData.Headers.ContentType?.Parameters.Clear();
            formData.Headers.ContentType?.Parameters.Add(new System.Net.Http.Headers.NameValueHeaderValue("boundary", boundary));
            var (httpClient, _, logoutCancellationToken) = GetHttpClient();
            using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
            using var aggregatedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                [ cancellationToken, logoutCancellationToken, timeoutCancellationTokenSource.Token ]);
            using var httpResponse = await httpClient.PostAsync(fullUrl, formData, aggregatedTokenSource.Token).ConfigureAwait(false);
            if (!httpResponse.IsSuccessStatusCode)
            {
                return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, httpResponse, relativeUrl);
            }

            var deserializeType = AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(SendChatFileResponse[])) as System.Text.Json.Serialization.Metadata.JsonTypeInfo<SendChatFileResponse[]>;
            SendChatFileResponse[] parsedResponse;
            Stream responseStream = null;
            try
            {
                responseStream = await httpResponse.Content.ReadAsStreamAsync(aggregatedTokenSource.Token).ConfigureAwait(false);
                parsedResponse = await JsonSerializer.DeserializeAsync(responseStream, deserializeType, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return ActionResult<SendChatFileResponse[]>.Error("Operation cancelled");
            }
            finally
            {
                responseStream?.Dispose();
            }

            m_logger?.LogTrace($"Finish POST request '{requestId}' to '{fullUrl}'.");
            return ActionResult<SendChatFileResponse[]>.Success(parsedResponse);
        }
        catch (OperationCanceledException opCancel)
        {
            return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, relativeUrl, opCancel);
        }
        catch (Exception exception)
        {
            return LogAndGetActionResultError<SendChatFileResponse[]>(requestId, relativeUrl, exception);
        }
    }

    /// <summary>
    /// Starts a new chat or requests info about existing chat
    /// </summary>
    public async Task<ActionResult<Chat>> GetChatAsync(long chatId, DateTime? from, CancellationToken cancellationToken)
    {
        var url = $"chat/dialog/info?dialog_id={chatId}&tid={@from?.Ticks ?? 0L}";
        var response = await GetAsync<Chat>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Gets mobile app available and manual edit status
    /// </summary>
    public async Task<ActionResult<UserPublicChatStatusResult>> GetPublicChatStatusAsync(CancellationToken cancellationToken)
    {
        var url = "/chat/status/get";
        var response = await GetAsync<UserPublicChatStatusResult>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Sets manual public chat status
    /// </summary>
    public async Task<ActionResult<string>> SetPublicChatStatusAsync(bool isOnline, CancellationToken cancellationToken)
    {
        var url = "/chat/status/set";
        var postData = new[]
        {
            KeyValuePair.Create("status", isOnline ? "1" : "0"),
        };
        var response = await PostAsync<string>(url, postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS, true).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Get count of group chats.
    /// </summary>
    public async Task<ActionResult<GroupCountResult>> GetGroupCountAsync(CancellationToken cancellationToken)
    {
        var url = "/chat/group/count";

        var httpResponse = await GetAsync<GroupCountResult>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    /// <summary>
    /// Gets new messages of chat. Lists of chat messages are limited to 30 elements by server.
    /// Returns sequence of incoming messages as a JSON array in format [chatId]_[messageTid],...
    /// </summary>
    public async Task<ActionResult<ChatReceiveMessagesResponse[]>> ChatReceiveMessagesAsync(IEnumerable<ChatReceiveMessagesRequest> chatRequests, CancellationToken cancellationToken)
    {
        var urlBuilder = new StringBuilder("chat/receive");
        var firstRequest = true;

        foreach (var chatRequest in chatRequests)
        {
            urlBuilder.Append(firstRequest ? '?' : '&').Append("dialog_tid=").Append(chatRequest.ChatId).Append('_').Append(chatRequest.LastTid);
            firstRequest = false;
        }

        var url = urlBuilder.ToString();

        var httpResponse = await GetAsync<ChatReceiveMessagesResponse[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    /// <summary>
    /// Starts a new chat. Returns ID of new chat
    /// </summary>
    public async Task<ActionResult<StartChatResponse>> StartNewChatAsync(IEnumerable<long> userIds, CancellationToken cancellationToken, bool forceNew = false)
    {
        var relativeUrl = forceNew
            ? "chat/dialog/new?assigned=" + string.Join(',', userIds) + "&group_id=0"
            : "chat/dialog/new?assigned=" + string.Join(',', userIds);

        var httpResponse = await GetAsync<StartChatResponse>(relativeUrl, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    /// <summary>
    /// Changes assigned users for a chat
    /// </summary>
    public async Task<ActionResult<ChatCommandResponse>> UpdateChatAssignedAsync(long chatId, IEnumerable<long> userIds, long lastTid, CancellationToken cancellationToken)
    {
        var url = "/chat/dialog/assign";
        var postData = new[]
        {
            KeyValuePair.Create("dialog_id", chatId.ToString()),
            KeyValuePair.Create("assigned", string.Join(",", userIds)),
            KeyValuePair.Create("tid", lastTid.ToString()),
        };

        var response = await PostAsync<ChatCommandResponse>(url, postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS, true).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Completes a chat
    /// </summary>
    public async Task<ActionResult<ChatCommandResponse>> CompleteChatAsync(long chatId, long lastTid, CancellationToken cancellationToken)
    {
        var url = "/chat/dialog/close";
        var postData = new[]
        {
            KeyValuePair.Create("dialog_id", chatId.ToString()),
            KeyValuePair.Create("tid", lastTid.ToString()),
        };

        var response = await PostAsync<ChatCommandResponse>(url, postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS, true).ConfigureAwait(false);
        return response;
    }

    public async Task<ActionResult<PhraseGroup[]>> GetFastPhrasesAsync(long groupId, CancellationToken cancellationToken)
    {
        var url = groupId > 0 ? $"chat/group/phrases/{groupId}" : "chat/group/phrases/all";
        var httpResponse = await GetAsync<PhraseGroup[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    public async Task<ActionResult<CallsJournalItem[]>> GetCallsJournalItemsAsync(DateTime from, DateTime to, int count, string keyword, CancellationToken cancellationToken)
    {
        var url = $"telephony/api/journal/list?count={count}&keyword={HttpUtility.UrlEncode(keyword)}&dt_from={(from != DateTime.MinValue ? from.ToFileTimeUtc() : 0)}&dt_to={to.ToFileTimeUtc()}";
        var httpResponse = await GetAsync<CallsJournalItem[]>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        return httpResponse;
    }

    public async Task<ActionResult<HistoryResult>> GetHistoryAsync(long tid, KeyValuePair<string, string>[] additionalPostParameters, CancellationToken cancellationToken, bool isLongPolling)
    {
        var postData = new[]
        {
            KeyValuePair.Create("tid", tid.ToString()),
        };

        if (additionalPostParameters?.Length > 0)
        {
            postData = postData.Union(additionalPostParameters).ToArray();
        }

        if (!isLongPolling)
        {
            var httpResponse = await PostAsync<HistoryResult>("server/history", postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
            return httpResponse;
        }

        var headers = new[] { KeyValuePair.Create("X-Suspending-Request", "true") };
        var suspendedResponse = await PostAsync<HistoryResult>("server/history", postData, cancellationToken, headers, HISTORY_LONG_POLLING_TIMEOUT, false).ConfigureAwait(false);
        return suspendedResponse;
    }

    /// <summary>
    /// Gets phone service credentials.
    /// </summary>
    public Task<ActionResult<TelephonySession>> GetTelephonySessionKeyAsync(CancellationToken cancellationToken)
    {
        return GetAsync<TelephonySession>(TELEPHONY_SESSION_URL, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS);
    }

    public async Task<UpdateNotificationsResult> UpdateNotificationsAsync(int build, string deviceHID, string deviceName, string osBuild, string token, NotificationTokenType tokenType, string language = "en", CancellationToken cancellationToken = default)
    {
        var postData = new[]
        {
            KeyValuePair.Create("language", language),
            KeyValuePair.Create("app_build", build.ToString()),
            KeyValuePair.Create("device_hid", deviceHID),
            KeyValuePair.Create("device_name", deviceName),
            KeyValuePair.Create("os_build", osBuild),
            KeyValuePair.Create("token", token),
            KeyValuePair.Create("token_type", tokenType.ToString().ToLower()),
        };

        var response = await PostAsync<UpdateNotificationsResult>("/server/notifications/update", postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS, true).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            m_logger.LogDebug("Successfully sent notifications update request for {0}", tokenType);
            return response.Result;
        }

        m_logger.LogError($"Failed to send notifications update request for {tokenType}. {response.FullMessage}");
        return null;
    }

    public async Task<TranslationData> TranslateAsync(string text, int targetLanguageId, CancellationToken cancellationToken, int sourceLanguageId = 0)
    {
        try
        {
            var postData = new[]
            {
                KeyValuePair.Create("text", text),
                KeyValuePair.Create("target", targetLanguageId.ToString()),
                KeyValuePair.Create("source", sourceLanguageId.ToString()),
            };

            var url = "/home/translate";

            var response = await PostAsync<TranslationData>(url, postData, cancellationToken, null, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
            if (response.IsSuccess)
            {
                return response.Result;
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to translate in GalteVanHttpClient");
        }

        return null;
    }

    public async Task SendUserSettingsAsync(IEnumerable<long> favorites, CancellationToken cancellationToken)
    {
        try
        {
            var postData = new[]
            {
                KeyValuePair.Create("favorites", string.Join(",", favorites)),
            };

            var url = "/server/users/settings/update";

            await PostAsync<string>(url, postData, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed to translate in GalteVanHttpClient");
        }
    }

    public async Task<ServerUserSettings> GetUserSettings(CancellationToken cancellationToken)
    {
        var url = "server/users/settings";
        var response = await GetAsync<ServerUserSettings>(url, cancellationToken, DEFAULT_REQUEST_TIMEOUT_SECONDS).ConfigureAwait(false);
        if (response.IsSuccess)
        {
            return response.Result;
        }
        return new ServerUserSettings();
    }

    private (HttpClient httpClient, HttpClientHandler httpClientHandler, CancellationTokenSource logoutCancellationTokenSource) CreateHttpClient()
    {
        var httpClientHandler = new HttpClientHandler()
        {
            CookieContainer = new CookieContainer(5),
            CheckCertificateRevocationList = true,
            UseProxy = false,
        };

        var httpClient = new HttpClient(new FintezaCookieResponseHandler(httpClientHandler, httpClientHandler.CookieContainer, m_fintezaCookieService));
        httpClient.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        TrySetUserAgent(httpClient, m_build);
        httpClient.Timeout = TimeSpan.FromSeconds(HTTPCLIENT_TIMEOUT_SECONDS);
        return (httpClient, httpClientHandler, new CancellationTokenSource());
    }

    private (HttpClient httpClient, HttpClientHandler httpClientHandler, CancellationToken logoutCancellationToken) GetHttpClient()
    {
        var logoutCancellationTokenSource = m_logoutTokenSource;
        var httpClientHandler = m_httpClientHandler;
        var httpClient = m_httpClient;
        if (httpClient != null)
        {
            return (httpClient, httpClientHandler, logoutCancellationTokenSource.Token);
        }

        lock (m_httpClientLock)
        {
            logoutCancellationTokenSource = m_logoutTokenSource;
            httpClientHandler = m_httpClientHandler;
            httpClient = m_httpClient;

            if (httpClient != null)
            {
                return (httpClient, httpClientHandler, logoutCancellationTokenSource.Token);
            }

            (httpClient, httpClientHandler, logoutCancellationTokenSource)  = CreateHttpClient();
            m_logoutTokenSource = logoutCancellationTokenSource;
            m_httpClientHandler = httpClientHandler;
            m_httpClient = httpClient;
            CheckTestServerHost();

            return (httpClient, httpClientHandler, m_logoutTokenSource.Token);
        }
    }

    private Task<ActionResult<T>> GetAsync<T>(string url, CancellationToken cancellationToken, int timeout = DEFAULT_REQUEST_TIMEOUT_SECONDS)
    {
        return SendAsync<T>(HttpMethod.Get, url, null, cancellationToken, null, timeout, true);
    }

    private Task<ActionResult<T>> PostAsync<T>(
        string url,
        IEnumerable<KeyValuePair<string, string>> postData,
        CancellationToken cancellationToken,
        IEnumerable<KeyValuePair<string, string>> headers = null,
        int timeout = DEFAULT_REQUEST_TIMEOUT_SECONDS,
        bool logTimeoutError = true)
    {
        return SendAsync<T>(HttpMethod.Post, url, postData, cancellationToken, headers, timeout, logTimeoutError);
    }

    private async Task<ActionResult<T>> SendAsync<T>(HttpMethod method, string url, IEnumerable<KeyValuePair<string, string>> postData, CancellationToken cancellationToken, IEnumerable<KeyValuePair<string, string>> headers, int timeout, bool logTimeoutError)
    {
        long requestId = 0;
        string relativeUrl = url;

        try
        {
            if (MainThread.IsMainThread)
                await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding); // по боку на UI поток, чтобы не дай бог чего не завис

            requestId = Interlocked.Increment(ref m_requestId);
            relativeUrl = url?.TrimStart('/');
            using (var request = new HttpRequestMessage(method, m_baseUrl + "/" + relativeUrl))
            {
                if (headers is not null)
                {
                    foreach (var pair in headers)
                    {
                        request.Headers.Add(pair.Key, pair.Value);
                    }
                }

                if (postData != null)
                {
                    request.Content = new FormUrlEncodedContent(postData);
                }

                using var timeoutCancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(timeout));
                m_logger.LogTrace($"Begin {method} request to /{relativeUrl} (#{requestId})");
                var (httpClient, _, logoutCancellationToken) = GetHttpClient();
                using var aggregatedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                    [ cancellationToken, logoutCancellationToken, timeoutCancellationTokenSource.Token ]);

                HttpResponseMessage httpResponse;
                try
                {
                    httpResponse = await httpClient.SendAsync(request, aggregatedTokenSource.Token).ConfigureAwait(false);
                    if (httpResponse.StatusCode == HttpStatusCode.Forbidden && relativeUrl == TELEPHONY_SESSION_URL)
                    {
                        TrySetUserAgent(httpClient, m_build, true/*set legacy to avoid an infinite loop because the session method calls and emphasize the build again.*/);
                    }
                }
                catch (OperationCanceledException)
                {
                    if (logTimeoutError && timeoutCancellationTokenSource.IsCancellationRequested)
                        m_logger.LogError($"Failed to request {method} /{relativeUrl} (#{requestId}). Timeout {timeout} seconds");
                    return ActionResult<T>.Error(null);
                }
                catch (HttpRequestException httpRequestException)
                {
                    var message = httpRequestException?.InnerException?.Message ?? httpRequestException.Message;
                    m_logger.LogError($"Failed to request {method} /{relativeUrl} (#{requestId}). {message}");
                    return ActionResult<T>.Error("Service is unavailable");
                }
                catch (Exception e)
                {
                    m_logger.LogError($"Failed to request {method} /{relativeUrl} (#{requestId}). [{e.GetType().Name}] {e.Message}");
                    return ActionResult<T>.Error("Service is unavailable");
                }

                using (httpResponse)
                {
                    if (!httpResponse.IsSuccessStatusCode)
                    {
                        return LogAndGetActionResultError<T>(requestId, httpResponse, relativeUrl);
                    }

                    var deserializeType = AppJsonSerializerContext.GalteVan.GetTypeInfo(typeof(T)) as System.Text.Json.Serialization.Metadata.JsonTypeInfo<T>;
                    T response;
                    if (typeof(T) == typeof(string))
                    {
                        response = (T)(object)await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                    else
                    {
                        Stream responseStream = null;
                        try
                        {
                            responseStream = await httpResponse.Content.ReadAsStreamAsync(aggregatedTokenSource.Token).ConfigureAwait(false);
                            response = await JsonSerializer.DeserializeAsync(responseStream, deserializeType, cancellationToken).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            if (logTimeoutError && timeoutCancellationTokenSource.IsCancellationRequested)
                                m_logger.LogError($"Failed to request {method} /{relativeUrl} (#{requestId}). Timeout {timeout} seconds");
                            return ActionResult<T>.Error(null);
                        }
                        catch (Exception ex)
                        {
                            m_logger?.LogError(ex, $"Failed to request {method} /{relativeUrl} (#{requestId})");
                            return ActionResult<T>.Error("Service is unavailable");
                        }
                        finally
                        {
                            responseStream?.Dispose();
                        }
                    }

                    m_logger?.LogTrace($"Finish {method} request  to /{relativeUrl} (#{requestId})");
                    return ActionResult<T>.Success(response);
                }
            }
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Failed to request {method} /{relativeUrl} (#{requestId})");
            return ActionResult<T>.Error("Unknown error. See the journal");
        }
    }

    private string ErrorMessage(long requestId, HttpResponseMessage response, string relativeUrl)
    {
        return $"{response.RequestMessage.Method} request #{requestId} /{relativeUrl} response code is {(int)response.StatusCode} ({response.StatusCode}).";
    }

    private string ErrorMessage(long requestId, string relativeUrl, Exception ex)
    {
        return $"Failed to request GalteVan server /{relativeUrl} (#{requestId}): {ex.Message}";
    }

    private ActionResult<T> LogAndGetActionResultError<T>(long requestId, HttpResponseMessage response, string relativeUrl)
    {
        var message = ErrorMessage(requestId, response, relativeUrl);
        m_logger?.LogWarning(message);
        return ActionResult<T>.Error(message, $"HTTP status code is {(int)response.StatusCode}", (int)response.StatusCode);
    }

    private ActionResult LogAndGetActionResultError(long requestId, HttpResponseMessage response, string relativeUrl)
    {
        var message = ErrorMessage(requestId, response, relativeUrl);
        m_logger?.LogWarning(message);
        return ActionResult.Error(message);
    }

    private ActionResult<T> LogAndGetActionResultError<T>(long requestId, string relativeUrl, Exception ex)
    {
        var message = ErrorMessage(requestId, relativeUrl, ex);
        m_logger?.LogError(ex, message);
        return ActionResult<T>.Error(message);
    }

    private ActionResult LogAndGetActionResultError(long requestId, string relativeUrl, Exception ex)
    {
        var message = ErrorMessage(requestId, relativeUrl, ex);
        m_logger?.LogError(ex, message);
        return ActionResult.Error(message);
    }

    private void TrySetUserAgent(HttpClient httpClient, int build, bool legacy = false)
    {
        if (httpClient is null)
        {
            return;
        }

        try
        {
            httpClient.SetGalteVanUserAgent(build, legacy);
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, $"Error setting build '{build}' in User-agent in {nameof(GalteVanHttpClient)}");
        }
    }

    private bool ValidateTestServerCertificate(HttpRequestMessage message, System.Security.Cryptography.X509Certificates.X509Certificate2 certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
    {
        // The test server is dialled by its address, so its certificate is checked against the host name.
        return errors == System.Net.Security.SslPolicyErrors.None
            || (errors == System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch && certificate?.MatchesHostname(m_host) == true);
    }

    private void CheckTestServerHost()
    {
        if (m_host == "testhost.example")
        {
            m_baseUrl = "https://192.168.19.124";
            if (m_httpClient is not null)
            {
                m_httpClient.DefaultRequestHeaders.Host = m_host;
            }
#if DEBUG
            if (m_httpClientHandler is not null && m_httpClientHandler.ServerCertificateCustomValidationCallback is null)
            {
                m_httpClientHandler.ServerCertificateCustomValidationCallback = ValidateTestServerCertificate;
            }
#endif
        }
    }

    private void DisposeHttpClient()
    {
        try
        {
            HttpClient httpClient = null;
            HttpClientHandler httpClientHandler = null;
            CancellationTokenSource logoutCancellationTokenSource = null;

            lock (m_httpClientLock)
            {
                httpClient = m_httpClient;
                httpClientHandler = m_httpClientHandler;
                logoutCancellationTokenSource = m_logoutTokenSource;
                m_httpClient = null;
                m_httpClientHandler = null;
                m_logoutTokenSource = null;
            }

            logoutCancellationTokenSource?.Cancel();
            httpClient?.Dispose();
            httpClientHandler?.Dispose();
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to dispose HTTP client. " + ex.Message);
        }
    }
}
