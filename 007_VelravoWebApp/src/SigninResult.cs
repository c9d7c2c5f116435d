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

        private string fullName;
    }
}
