/*
 * Describes an AWS connection by profile and bucket and reports changes to IsConnected through
 * PropertyChanged. GetConnectionString turns a named profile's stored credentials into a key=value
 * string and caches it in a private field. The profile named default, in any case, yields an empty
 * string and no lookup.
 */
using Cyvelio.GroundModel.Core.Models;
using Cyvelio.GroundModel.Core.Services;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;

namespace Cyvelio.Models
{
    public class AwsConnectionConfig : ICloudConnectionConfig, System.ComponentModel.INotifyPropertyChanged
    {
        private bool _isConnected;
        public CloudProvider Provider => CloudProvider.AWS;
        public Guid Id { get; }

        public string Title { get; }

        public string Description { get; set; }

        public bool IsConnected
        {
            get => _isConnected;
            // The event is raised on every set, even when the value is unchanged.
            set
            {
                _isConnected = value;
                OnPropertyChanged(nameof(IsConnected));
            }
        }
        public string Profile { get; set; }
        public string BucketName { get; set; }
        private string _connectionString = string.Empty;
        /// <summary>
        /// Profile defaults to default, which makes GetConnectionString return an empty string. A
        /// null profile makes that method throw when it compares the name.
        /// </summary>
        public AwsConnectionConfig(Guid id, string title, string profile = "default", string bucketName = "", string description = "")
        {
            Id = id;
            Title = title;
            Profile = profile;
            BucketName = bucketName;
            Description = description;
        }
        /// <summary>
        /// Serializes the account to a dictionary.
        /// </summary>
        /// <returns>A dictionary with the provider name, title, description, and profile.</returns>
        public Dictionary<string, string> ToDict()
        {
            return new Dictionary<string, string>
            {
                { "Provider",   this.Provider.ToString() },
                { "Title",  this.Title },
                { "Description", this.Description },
                { "Profile",     this.Profile }
            };
        }

        public string GetConnectionString()
        {
            // The comparison ignores case, so Default and DEFAULT also skip the credential lookup.
            if (Profile.Equals("default", StringComparison.CurrentCultureIgnoreCase))
            {
                return string.Empty;
            }
            // Once the string is built, it is returned as is on later calls, even if Profile
            // changes afterwards.
            if (string.IsNullOrEmpty(_connectionString))
            {
                var credentialProfileStoreChain = new CredentialProfileStoreChain();
                AWSCredentials awsCredentials;
                // On failure, a warning goes through CoreLogger and nothing is cached, so the next
                // call tries the lookup again.
                if (!credentialProfileStoreChain.TryGetAWSCredentials(Profile, out awsCredentials))
                {
                    CoreLogger.Instance.Log($"Failed to get credentials for profile '{Profile}'.", Microsoft.Extensions.Logging.LogLevel.Warning);
                    return string.Empty;
                }
                var accessKeyId = awsCredentials.GetCredentials().AccessKey;
                var secretAccessKey = awsCredentials.GetCredentials().SecretKey;
                // The result has the form AccessKeyId=...;SecretKey=...; with a trailing
                // separator.
                _connectionString = $"AccessKeyId={accessKeyId};SecretKey={secretAccessKey};";
            }
            return _connectionString;
        }
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the value differs under the default
        /// equality comparer, and returns whether it changed.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
