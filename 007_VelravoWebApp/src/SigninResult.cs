using Newtonsoft.Json;
using System;

namespace Velravo.WebApp
{
    public class SigninResult
    {
        public string Method { get; set; }
        public string UserId { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// With no explicit name, built from the parts: "Ann" + "Lee" gives "Ann Lee", and only
        /// "Ann" gives "Ann".
        /// </summary>
        public string FullName
        {
            get
            {
                return fullName ?? (GivenName + " " + LastName).Trim();
            }
            set
            {
                fullName = value;
            }
        }

        public string GivenName { get; set; }
        public string LastName { get; set; }
        public string Scope { get; set; }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string IdentityToken { get; set; }

        public DateTime ExpiresAtUtc { get; set; }

        public bool AbortedByUser { get; set; }

        [JsonIgnore]
        public bool IsExpired => ExpiresAtUtc < DateTime.UtcNow.AddSeconds(-60);

        /// <summary>
        /// The sign-in server could not be reached; set by Unreachable.
        /// </summary>
        [JsonIgnore]
        public bool IsUnreachable { get; set; }

        /// <summary>
        /// The refresh of this (expired) sign-in failed only because the server could not be
        /// reached, so the session may be kept.
        /// </summary>
        [JsonIgnore]
        public bool RefreshFailedServerUnreachable { get; set; }

        public static SigninResult Unreachable()
        {
            return new SigninResult { IsUnreachable = true };
        }

        /// <summary>
        /// Returns the last sign-in, marked as not refreshed for want of the server.
        /// </summary>
        public static SigninResult Unreachable(SigninResult lastSigninResult)
        {
            if (lastSigninResult == null)
                return Unreachable();

            lastSigninResult.IsUnreachable = true;
            lastSigninResult.RefreshFailedServerUnreachable = true;
            return lastSigninResult;
        }

        private string fullName;
    }
}
