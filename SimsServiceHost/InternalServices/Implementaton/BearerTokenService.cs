using CuttingEdge.Conditions;
using System;
using System.Collections.Generic;
using SimsService.Shared.SDK;
using SimsServiceHost.Common.Configuration.Interfaces;
using System.Threading.Tasks;
using System.Net;
using ServiceStack.Text;
using System.Net.Http;

namespace SimsServiceHost.InternalServices.Implementaton
{
    ///<summary>
    ///This service is responsible to call out to a Token Service and request
    ///a bearer token through the client credentials procedure.
    ///</summary>
    internal class BearerTokenService: IBearerTokenService
    {
        private readonly SimsServiceHost.Common.Configuration.Interfaces.IConfigurationSettings _configurationSettings;
        private readonly ILogger _logger;
        private readonly ISerializer _serializer;

        /// <summary>
        /// This is the path to the STS API endpoint to be invoked
        /// </summary>
        private const string StsApiPath = "connect/token";

        /// <summary>
        /// This is the AppSetting key to read the STS Uri
        /// </summary>
        private const string StsEndpointKey = "IdentityServer.BaseUrl";

        /// <summary>
        /// This is the AppSetting key to read the SSM client scope
        /// </summary>
        private const string SsmClientScopeKey = "IdentityServer.Scopes";

        public BearerTokenService(ILogger logger, IConfigurationSettings configurationSettings, ISerializer serializer)
        {
            Condition.Requires(logger).IsNotNull();
            Condition.Requires(configurationSettings).IsNotNull();
            Condition.Requires(serializer).IsNotNull();

            _logger = logger;
            _configurationSettings = configurationSettings;
            _serializer = serializer;
        }

        /// <summary>
        /// Posts the client credentials form to the STS token path and returns the "access_token"
        /// field of the JSON reply. Any failure, including a missing or malformed field, is logged
        /// and rethrown to the caller.
        /// </summary>
        public async Task<string> RequestToken(string clientId, string clientSecret)
        {
            string strToken = null;            
            string strEndpoint = _configurationSettings[StsEndpointKey];
            // The base URL and "connect/token" are joined as plain strings, so
            // IdentityServer.BaseUrl must end with "/". Without it, the last path segment of the
            // base runs straight into "connect".
            var stsEndpoint = new Uri(strEndpoint + StsApiPath);
            // The IdentityServer.Scopes value is sent unchanged as the form's "scope" field.
            var scopes = _configurationSettings[SsmClientScopeKey];

            _logger.Information("Requesting bearer token from STS at: " + stsEndpoint.AbsoluteUri);

            try
            {
                //Create form body
                var formValues = new Dictionary<string, string> 
                {
                    { "client_id", clientId },
                    { "client_secret", clientSecret },
                    { "grant_type", "client_credentials" },
                    { "scope", scopes }
                };

                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromHours(1); //Set a timeout that is longer than the socket time out
                    // ServicePointManager settings are process-wide. Setting them here changes
                    // every later HTTP request in the process, and TLS 1.2 replaces whatever
                    // protocols were allowed before.
                    ServicePointManager.Expect100Continue = true;
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    //Send request to STS
                    using (var httpResponse = await client.PostAsync(stsEndpoint, new FormUrlEncodedContent(formValues)))
                    {
                        //Parse the result and get the "access_token" and "expires_in" from the response content 
                        JsonObject jsonToken = JsonSerializer.DeserializeFromString<JsonObject>(await httpResponse.Content.ReadAsStringAsync());

                        strToken = jsonToken["access_token"].ToString();
                        // The result is not kept, but a non-numeric "expires_in" throws
                        // FormatException here and fails the whole token request.
                        Convert.ToInt32(jsonToken["expires_in"]);
                        _logger.Information($"Received bearer token from STS at: {stsEndpoint.AbsoluteUri} : {httpResponse.StatusCode}");
                    }
                }
            }
            catch(Exception e)
            {
                // The exception is rethrown after logging, so a failed request never returns a
                // token.
                _logger.Error("Error in the RequestToken method", e);
                throw;
            }

            return strToken;
        }        
    }
}
