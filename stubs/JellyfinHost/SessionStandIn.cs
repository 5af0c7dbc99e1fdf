/*
 * Signs in the users named in the host's settings and gives each a random token kept in memory.
 * TokenAuthentication then accepts any request whose MediaBrowser authorization header carries one
 * of those tokens.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MediaBrowser.Controller.Authentication;
using MediaBrowser.Controller.Net;
using MediaBrowser.Controller.Session;
using MediaBrowser.Model.Dto;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JellyfinHost
{
    /// <summary>
    /// Stand-in for Jellyfin's session manager and authorization context. The users and their
    /// passwords are the host's settings; every one of them is an administrator; tokens live in memory.
    /// </summary>
    public sealed partial class SessionStandIn : IAuthorizationContext
    {
        private readonly IConfiguration _users;
        private readonly string _serverId;
        private readonly ConcurrentDictionary<string, string> _tokens = new();

        public SessionStandIn(IConfiguration users, string serverId)
        {
            _users = users;
            _serverId = serverId;
        }

        [GeneratedRegex(@"(\w+)=""([^""]*)""")]
        private static partial Regex Field();

        public Task<AuthenticationResult> AuthenticateNewSession(AuthenticationRequest request)
        {
            var password = string.IsNullOrEmpty(request.Username) ? null : _users[request.Username];
            if (password == null || password != (request.Password ?? string.Empty))
                throw new AuthenticationException("Invalid username or password entered.");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            _tokens[token] = request.Username!;
            return Task.FromResult(new AuthenticationResult { AccessToken = token, ServerId = _serverId, User = new UserDto { Name = request.Username } });
        }

        public Task<AuthorizationInfo> GetAuthorizationInfo(HttpContext requestContext) => GetAuthorizationInfo(requestContext.Request);

        /// <summary>
        /// Reads the client, device, device id, version and token from "Authorization: MediaBrowser ...".
        /// </summary>
        public Task<AuthorizationInfo> GetAuthorizationInfo(HttpRequest requestContext)
        {
            // Only the Authorization header is read here; Jellyfin also takes a token from other
            // headers and from the query string.
            var header = requestContext.Headers.Authorization.ToString();
            var fields = header.StartsWith("MediaBrowser ", StringComparison.OrdinalIgnoreCase)
                ? Field().Matches(header).ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value), StringComparer.OrdinalIgnoreCase)
                : new();
            var token = fields.GetValueOrDefault("Token") ?? string.Empty;
            return Task.FromResult(new AuthorizationInfo
            {
                Client = fields.GetValueOrDefault("Client"),
                Device = fields.GetValueOrDefault("Device"),
                DeviceId = fields.GetValueOrDefault("DeviceId"),
                Version = fields.GetValueOrDefault("Version"),
                Token = token,
                IsAuthenticated = _tokens.ContainsKey(token),
            });
        }
    }

    /// <summary>
    /// Stand-in for Jellyfin's authentication: a request whose token the session stand-in issued is signed in.
    /// </summary>
    public sealed class TokenAuthentication : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        private readonly IAuthorizationContext _context;

        public TokenAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IAuthorizationContext context)
            : base(options, logger, encoder)
        {
            _context = context;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var info = await _context.GetAuthorizationInfo(Request);
            return info.IsAuthenticated
                ? AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(Scheme.Name)), Scheme.Name))
                : AuthenticateResult.NoResult();
        }
    }
}
