/*
 * Gives OAuth 2.0 access to Gmail. Authorize runs the sign-in in several steps. It opens a
 * loopback HTTP listener on a free port and gives the consent URL to the caller. It then waits for
 * the redirect's code and exchanges it for a token. Tokens live in the MainDatabase data store,
 * first under a random GUID and then under the signed-in email address, which is the key every
 * later call loads them by. GetLabels and GetMessages first probe the stored token with
 * CheckToken, which turns sign-in failures into MailLoginFailException. The sign-in, token and API
 * URLs follow the GoogleServerUrl setting when it is non-empty.
 */
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Jaldevo.GmailReceiver.Common;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.Ini;
using Jaldevo.GmailReceiver.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jaldevo.GmailReceiver.OAuth
{
    public class GmailApi
    {
        private readonly string _clientId;
        private readonly string _clientSecret;
        /// <summary>
        /// Full mail access, plus "email" so the userinfo call below can return the signed-in
        /// address.
        /// </summary>
        private readonly string[] _scopes = new string[] { "https://mail.google.com/", "email" };

        public GmailApi()
        {
            _clientId = ConfigurationAccessor.GOOGLE_OAUTH_2_CLIENT_ID;
            _clientSecret = ConfigurationAccessor.GOOGLE_OAUTH_2_CLIENT_SECRET;
        }

        /// <summary>
        /// The email argument is only a login hint; the returned account's Email is whatever
        /// address Google reports, which may differ.
        /// </summary>
        public MailAccount Authorize(string email, string jaldevoId, Action<string> requestUrlCallback, MailAccount baseMailAccount = null)
        {
            var authorizationCodeFlow = GetFlow(email);

            var redirectUrl = GetRedirectUri();

            var authorizationRequestUrl = GetAuthorizationUrl(authorizationCodeFlow, redirectUrl);
           
            Task.Factory.StartNew(() => requestUrlCallback(authorizationRequestUrl)); //404エラーページがすぐ表示されるのでできるだけ早くブラウザを起動する
            // Blocks this thread until one request reaches the redirect URL.
            var authCode = WaitForAuthCode(redirectUrl);           
            var credential = ExchangeCodeForCredential(authorizationCodeFlow, authCode, redirectUrl);

            Userinfo oauthUserInfo = GetUserInfo(credential);

            // A clone of baseMailAccount is filled in rather than the instance that was passed.
            MailAccount result = baseMailAccount == null ? new MailAccount() : (MailAccount)baseMailAccount.Clone();

            result.JaldevoId = jaldevoId;
            result.AccountType = MailAccountType.Gmail;
            result.Email = oauthUserInfo.Email;

            // The token moves from the temporary id to the address Google signed in.
            authorizationCodeFlow.DataStore.StoreAsync(result.Email, credential.Token).Wait();
            // Wait() surfaces any store failure as an AggregateException from Authorize.
            authorizationCodeFlow.DataStore.DeleteAsync<TokenResponse>(credential.UserId).Wait();

            // CheckToken loads by result.Email, so it also confirms the token was re-stored under
            // that key.
            CheckToken(result);

            return result;
        }

        private GoogleAuthorizationCodeFlow GetFlow(string loginHint)
        {
            var secrets = new ClientSecrets
            {
                ClientId = _clientId,
                ClientSecret = _clientSecret,
            };

            var initializer = new FlowInitializer(IniUtils.GetSettingInstance().GoogleServerUrl)
            {
                ClientSecrets = secrets,
                Scopes = _scopes,
                DataStore = MainDatabase.GetInstance(),
                LoginHint = loginHint,
                Prompt = "consent",
            };

            return new GoogleAuthorizationCodeFlow(initializer);
        }

        /// <summary>
        /// Blocks on the load; with no stored token for the email, it throws MailLoginFailException
        /// whose message is that email.
        /// </summary>
        protected UserCredential LoadAndGetCredential(MailAccount accountData)
        {
            var flow = GetFlow(accountData.Email);
            var credTask = flow.LoadTokenAsync(accountData.Email, CancellationToken.None);
            if (credTask.Result == null)
                throw new MailLoginFailException(accountData.Email);

            return new UserCredential(flow, accountData.Email, credTask.Result);
        }

        /// <summary>
        /// Never throws: a false revoke result and any exception each only log a warning.
        /// </summary>
        public void RevokeToken(MailAccount accountData)
        {
            try
            {
                var task = LoadAndGetCredential(accountData).RevokeTokenAsync(CancellationToken.None);
                if (!task.Result)
                    Logger.Warn($"{accountData.Email}のGoogleへのOAuth認証の取消", "ユーザーによるbeatWallからの認可の取消", "開発者向け：メールアカウント削除時にGoogleへの認証の取消に失敗しているが、ツール側でのアカウント削除は成功しているので、特に支障はない");
            }
            catch
            {
                Logger.Warn($"{accountData.Email}のGoogleへのOAuth認証の取消", "ユーザーによるbeatWallからの認可の取消", "開発者向け：メールアカウント削除時にGoogleへの認証の取消に失敗しているが、ツール側でのアカウント削除は成功しているので、特に支障はない");
            }            
        }

        public IList<Label> GetLabels(MailAccount accountData)
        {
            CheckToken(accountData);

            var credential = LoadAndGetCredential(accountData);

            var service = new GmailService(CreateServiceInitializer(credential));
            var request = service.Users.Labels.List(accountData.Email);

            return request.Execute().Labels;
        }
        /// <summary>
        /// Fetches one page of at most 100 message ids in the label folderServerId since fromDate,
        /// then one raw Get per id not in excludeServerMessageIdList; the returned token is passed
        /// back as pageToken for the next page.
        /// </summary>
        public (IList<Message>, string) GetMessages(MailAccount accountData, List<string> excludeServerMessageIdList, string pageToken, string folderServerId, DateTime fromDate)
        {
            CheckToken(accountData);

            var credential = LoadAndGetCredential(accountData);

            var service = new GmailService(CreateServiceInitializer(credential));
            var request = service.Users.Messages.List(accountData.Email);
            request.LabelIds = folderServerId;
            request.IncludeSpamTrash = false;
            request.PageToken = pageToken;
            request.MaxResults = 100;
            request.Q = $"after:{fromDate:yyyy-MM-dd}";

            var listMessageResponse = request.Execute();
            if (listMessageResponse.Messages == null)
                listMessageResponse.Messages = new List<Message>();

            var result = new List<Message>();

            foreach (var serverMessageId in listMessageResponse.Messages.Where(a => !excludeServerMessageIdList.Contains(a.Id)).Select(a => a.Id))
            {                
                var getRequest = service.Users.Messages.Get(accountData.Email, serverMessageId);
                getRequest.Format = UsersResource.MessagesResource.GetRequest.FormatEnum.Raw;

                result.Add(getRequest.Execute());
            }
            return (result, listMessageResponse.NextPageToken);
        }

        /// <summary>
        /// Probes the token with a cheap profile call; expired tokens are refreshed by the
        /// credential during Execute, so a failed refresh shows up here as TokenResponseException.
        /// </summary>
        private void CheckToken(MailAccount accountData)
        {
            try
            {
                var credential = LoadAndGetCredential(accountData);

                var service = new GmailService(CreateServiceInitializer(credential));
                var request = service.Users.GetProfile("me");

                request.Execute();
            }
            catch (Exception ex)
            {
                // 403, token errors and missing tokens mean the user must sign in again; other API
                // errors become ReceivingException; anything else is rethrown unchanged.
                if ((ex is GoogleApiException gex && gex.HttpStatusCode == HttpStatusCode.Forbidden)
                    || ex is TokenResponseException || ex is MailLoginFailException)
                    throw new MailLoginFailException(accountData.Email);
                else if (ex is GoogleApiException gex2)
                    throw new ReceivingException(accountData, gex2.Error.Message);
                else
                    throw;
            }
        }

        #region Static

        internal static string GetRedirectUri()
        {
            // Port 0 lets the OS pick a free loopback port, which is read and released so
            // HttpListener can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var availablePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var result = new StringBuilder();
            result.Append("http://");
            result.Append(IPAddress.Loopback);
            result.Append(":");
            result.Append(availablePort);
            // HttpListener prefixes must end in "/", so the trailing slash is required.
            result.Append("/authorize/");
            return result.ToString();
        }

        internal static string GetAuthorizationUrl(GoogleAuthorizationCodeFlow flow, string redirectUrl)
        {
            return flow.CreateAuthorizationCodeRequest(redirectUrl).Build().ToString();
        }

        /// <summary>
        /// Serves exactly one request; an "error" query value throws, and a missing "code" returns
        /// null.
        /// </summary>
        internal static string WaitForAuthCode(string redirectUrl)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(redirectUrl);

            listener.Start();

            try
            {
                var context = listener.GetContext();
                var error = context.Request.QueryString["error"];
                if (error != null)
                    throw new AuthenticationException(error);

                return context.Request.QueryString["code"];
            }
            finally
            {
                listener.Stop();
            }
        }

        internal static UserCredential ExchangeCodeForCredential(GoogleAuthorizationCodeFlow flow, string authCode, string redirectUrl)
        {
            // The address isn't known yet, so the token is first stored under this random id;
            // Authorize moves it to the email afterwards.
            var userId = Guid.NewGuid().ToString();

            var exchangeTask = flow.ExchangeCodeForTokenAsync(userId, authCode, redirectUrl, CancellationToken.None);
            if (exchangeTask.Result == null)
            {
                var aggregateException = exchangeTask.Exception;
                var exc = aggregateException?.InnerException;
                throw new AuthenticationException(exc?.Message ?? "Failed to exchange a code to an access token.", exc);
            }

            return new UserCredential(flow, userId, exchangeTask.Result);
        }        

        internal static Userinfo GetUserInfo(UserCredential credential)
        {
            var service = new Oauth2Service(CreateServiceInitializer(credential));

            // The "email" scope is what makes Email present in the returned Userinfo.
            return service.Userinfo.Get().Execute();
        }

        // Service settings whose BaseUri is the GoogleServerUrl setting when set, else the service's own.
        internal static BaseClientService.Initializer CreateServiceInitializer(UserCredential credential)
        {
            var serverUrl = IniUtils.GetSettingInstance().GoogleServerUrl;
            return new BaseClientService.Initializer { HttpClientInitializer = credential, BaseUri = string.IsNullOrEmpty(serverUrl) ? null : serverUrl };
        }

        // Flow settings whose sign-in URLs point at the GoogleServerUrl setting when set, else at Google's own.
        private sealed class FlowInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            /// <summary>
            /// The three paths are appended directly, so serverUrl must end in "/" or the parts run
            /// together, for example serverUrl + "token".
            /// </summary>
            public FlowInitializer(string serverUrl)
                : base(string.IsNullOrEmpty(serverUrl) ? GoogleAuthConsts.OidcAuthorizationUrl : serverUrl + "o/oauth2/v2/auth",
                       string.IsNullOrEmpty(serverUrl) ? GoogleAuthConsts.OidcTokenUrl : serverUrl + "token",
                       string.IsNullOrEmpty(serverUrl) ? GoogleAuthConsts.RevokeTokenUrl : serverUrl + "revoke")
            {
            }
        }

        #endregion
    }


}
