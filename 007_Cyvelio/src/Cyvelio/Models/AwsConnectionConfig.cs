/*
 * Holds an AWS connection entry identified by a Guid and a title, which names a credentials
 * profile rather than storing keys. GetConnectionString resolves that profile through the AWS SDK
 * credential profile store chain on first use and caches a string carrying the access key and
 * secret key. The profile "default" yields null instead. ToDict exports provider, title,
 * description and profile, and IsConnected raises PropertyChanged so bound views can react.
 */
using Amazon;
using Amazon.Runtime.CredentialManagement;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Cyvelio.Models
{
    public class AwsConnectionConfig : ICloudConnectionConfig, INotifyPropertyChanged
    {
        public CloudProvider Provider => CloudProvider.AWS;
        public Guid Id { get; }
        public string Title { get; }
        public string Description { get; set; }

        private bool _isConnected = false;
        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                _isConnected = value;
                // Raises the event on every assignment, even when the value is unchanged, because
                // this setter does not go through SetField.
                OnPropertyChanged("IsConnected");
            }
        }

        private string _connectionString = null;

        public string Profile { get; set; }

        public AwsConnectionConfig(Guid id, string title, string profile = "default")
        {
            this.Id = id;
            this.Title = title;
            Profile = profile;
        }

        public Dictionary<string, string> ToDict()
        {
            return new Dictionary<string, string>()
            {
                {"Provider", this.Provider.ToString()},
                {"Title", this.Title },
                {"Description", this.Description },
                {"Profile", this.Profile }
            };
        }

        public string GetConnectionString(){
            // The comparison is case-insensitive, so "Default" or "DEFAULT" also returns null
            // before any lookup and never fills the cache.
            if (Profile.ToLower() == "default") return null;
            // After the first successful lookup, the cached string is returned on every later
            // call, whatever Profile holds by then.
            if (_connectionString == null)
            {
                var chain = new CredentialProfileStoreChain();
                if (!chain.TryGetAWSCredentials(Profile, out var awsCredentials))
                {
                    // On failure a message box is shown and null returned. The cache stays null,
                    // so the next call tries the lookup again.
                    MessageBox.Show($"Failed to get credentials for profile '{Profile}'.");
                    return null;
                }
                var access_key_id = awsCredentials.GetCredentials().AccessKey;
                var secret_key_id = awsCredentials.GetCredentials().SecretKey;
                // Example: access key AK and secret SK give "AccessKeyId=AK;SecretKey=SK;", with a
                // trailing semicolon.
                _connectionString = $"AccessKeyId={access_key_id};SecretKey={secret_key_id};";
           }
           return _connectionString;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Assigns and raises PropertyChanged only when the new value differs under the default
        /// equality comparer. Returns whether a change happened.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
