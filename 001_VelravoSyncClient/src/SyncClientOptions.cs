/*
 * Holds connection settings: the endpoint, client platform, model and build, plus two timeouts.
 * Validate rejects only a null EndPoint, so an empty string still passes.
 */
namespace Velravo.Sync.Client
{
    using System;

    public class SyncClientOptions
    {
        public int Timeout = 60;
        public int PendingTimeout = 5;

        public string EndPoint { get; set; }
        public string ClientPlatform { get; set; }
        public string ClientModel { get; set; }
        public string ClientBuild { get; set; }

        public void Validate()
        {
            if (this.EndPoint == null) { throw new NotSupportedException("Parameter EndPoint cannot be null"); }
        }
    }
}
