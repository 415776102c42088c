/*
 * Holds one AWS S3 connection, set up either from a named credentials profile or from keys entered
 * directly. The two static factories set ConnectionMethod and the matching properties, and
 * GetConnectionString picks its builder from that method. Both builders produce
 * semicolon-separated name=value text. The profile route resolves keys through the AWS SDK
 * credential store and caches the result in the instance. IsConnected raises PropertyChanged so
 * bound views can update.
 */
using Cyvelio.GroundModel.Core.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    /// <summary>
    /// Configuration for AWS S3 cloud connections.
    /// Supports profile-based or direct credentials authentication.
    /// </summary>
    public class AwsConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        /// <summary>
        /// Fixed for this type, with no setter.
        /// </summary>
        public CloudProvider Provider => CloudProvider.AWS;

        public Guid Id { get; }

        public string Title { get; }

        public string Description { get; set; }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            // The event fires on every assignment, even when the value does not change.
            set { _isConnected = value; OnPropertyChanged(nameof(IsConnected)); }
        }

        /// <summary>
        /// AWS credentials profile name (used when ConnectionMethod is Profile).
        /// </summary>
        public string Profile { get; set; }

        /// <summary>
        /// S3 bucket name.
        /// </summary>
        public string BucketName { get; set; }

        /// <summary>
        /// Direct credentials: Access Key ID (used when ConnectionMethod is Credentials).
        /// </summary>
        public string AccessKeyId { get; set; }

        /// <summary>
        /// Direct credentials: Secret Access Key.
        /// </summary>
        public string SecretAccessKey { get; set; }

        /// <summary>
        /// AWS region (e.g. "us-east-1").
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// Optional session token for temporary credentials.
        /// </summary>
        public string SessionToken { get; set; }

        /// <summary>
        /// Authentication method: Profile or direct Credentials.
        /// </summary>
        public AwsConnectionMethod ConnectionMethod { get; set; }

        private string _connectionString = string.Empty;

        /// <summary>
        /// Only Id, Title and Description are assigned here. The factories set everything else
        /// through object initializers.
        /// </summary>
        public AwsConnectionConfig(Guid id, string title, string profile = "default", string bucketName = "", string description = "")
        {
            Id = id;
            Title = title;
            Description = description;
        }

        public static AwsConnectionConfig BuildFromProfile(Guid id, string title, string profile, string bucketName = "", string description = "")
        {
            return new AwsConnectionConfig(id, title, description: description)
            {
                ConnectionMethod = AwsConnectionMethod.Profile,
                Profile = profile,
                BucketName = bucketName
            };
        }

        public static AwsConnectionConfig BuildFromCredentials(Guid id, string title, string accessKeyId, string secretAccessKey, string region = "", string sessionToken = "", string description = "")
        {
            return new AwsConnectionConfig(id, title, description: description)
            {
                ConnectionMethod = AwsConnectionMethod.Credentials,
                AccessKeyId = accessKeyId,
                SecretAccessKey = secretAccessKey,
                Region = region,
                SessionToken = sessionToken
            };
        }

        /// <summary>
        /// Contains only these four entries. The connection method, bucket and key properties are
        /// not included.
        /// </summary>
        public Dictionary<string, string> ToDict()
        {
            return new Dictionary<string, string>
            {
                { "Provider", this.Provider.ToString() },
                { "Title", this.Title },
                { "Description", this.Description },
                { "Profile", this.Profile }
            };
        }

        public string GetConnectionString()
        {
            // Any value other than Profile takes the credentials path.
            if (this.ConnectionMethod == AwsConnectionMethod.Profile)
                return GetConnectionStringFromProfile();
            return GetConnectionStringFromCredentials();
        }

        /// <summary>
        /// Build connection string from direct credentials (AccessKeyId, SecretAccessKey from config)
        /// in AccessKeyId=...;SecretKey=... format.
        /// </summary>
        private string GetConnectionStringFromCredentials()
        {
            // Example: with a region of eu-west-1 and no session token, the result is
            // "AccessKeyId=…;SecretKey=…;Region=eu-west-1;". Empty parts are left out.
            string baseConnectionString = $"AccessKeyId={this.AccessKeyId};SecretKey={this.SecretAccessKey};";
            if (!string.IsNullOrEmpty(this.Region))
                baseConnectionString += $"Region={this.Region};";
            if (!string.IsNullOrEmpty(this.SessionToken))
                baseConnectionString += $"SessionToken={this.SessionToken};";
            return baseConnectionString;
        }

        /// <summary>
        /// Build connection string by resolving AWS profile to access key and secret key.
        /// </summary>
        private string GetConnectionStringFromProfile()
        {
            // no need for connection string when using default profile.
            if (this.Profile.Equals("default", StringComparison.CurrentCultureIgnoreCase))
            {
                // The check ignores case, so "Default" also returns an empty string.
                return string.Empty;
            }

            // Only a successful lookup is cached. After a failure the field stays empty, so the
            // next call tries the store again.
            if (string.IsNullOrEmpty(this._connectionString))
            {
                var chain = new Amazon.Runtime.CredentialManagement.CredentialProfileStoreChain();
                // Searches the SDK's chain of profile stores for the named profile.
                if (!chain.TryGetAWSCredentials(this.Profile, out var awsCredentials))
                {
                    CoreLogger.Instance.Log($"Failed to get credentials for profile '{this.Profile}'.", Microsoft.Extensions.Logging.LogLevel.Warning);
                    return string.Empty;
                }

                // Only the access key and secret key go into the string. Any session token from
                // the profile is not included.
                var immCredentials = awsCredentials.GetCredentials();
                var accessKey = immCredentials.AccessKey;
                var secretAccessKey = immCredentials.SecretKey;

                this._connectionString = $"AccessKeyId={accessKey};SecretKey={secretAccessKey};";
            }

            return this._connectionString;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the value is equal, so the event fires only on
            // a real change.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
