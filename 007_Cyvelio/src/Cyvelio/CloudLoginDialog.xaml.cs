using Cyvelio.Models;
using Cyvelio.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Cyvelio
{
    /// <summary>
    /// Adds a cloud connection, or edits the one given to UpdateFromConnectionConfig (it keeps its
    /// id). Save puts the connection in the connection service, which stores it, and closes with
    /// DialogResult true.
    /// </summary>
    public partial class CloudLoginDialog : Window
    {
        private Guid _id = Guid.NewGuid();

        public CloudLoginDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the connection's provider and values for editing.
        /// </summary>
        public void UpdateFromConnectionConfig(ICloudConnectionConfig config)
        {
            if (config is null)
                return;
            _id = config.Id;
            TitleBox.Text = config.Title;
            DescriptionBox.Text = config.Description;
            switch (config)
            {
                case AwsConnectionConfig aws:
                    ProviderBox.SelectedIndex = 0;
                    AwsMethodBox.SelectedIndex = aws.ConnectionMethod == AwsConnectionMethod.Profile ? 0 : 1;
                    ProfileBox.Text = aws.Profile;
                    AccessKeyIdBox.Text = aws.AccessKeyId;
                    SecretAccessKeyBox.Password = aws.SecretAccessKey;
                    SessionTokenBox.Text = aws.SessionToken;
                    RegionBox.Text = aws.Region;
                    BucketBox.Text = aws.BucketName;
                    break;
                case AzureConnectionConfig azure:
                    ProviderBox.SelectedIndex = 1;
                    AzureMethodBox.SelectedIndex = (int)azure.Method;
                    ConnectionStringBox.Text = azure.ConnectionString;
                    AzureSasUrlBox.Text = azure.ServiceUrl;
                    AccountNameBox.Text = azure.AccountName;
                    AccountKeyBox.Password = azure.AccountKey;
                    break;
                case AzureBlobContainerConnectionConfig container:
                    ProviderBox.SelectedIndex = 2;
                    ContainerSasUrlBox.Text = container.SasUrl;
                    break;
            }
        }

        private void ProviderChanged(object sender, SelectionChangedEventArgs e)
        {
            if (AwsPanel is null)
                return;
            AwsPanel.Visibility = ProviderBox.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            AzurePanel.Visibility = ProviderBox.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            ContainerPanel.Visibility = ProviderBox.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        private ICloudConnectionConfig BuildConnectionConfig()
        {
            var title = TitleBox.Text.Trim();
            var description = DescriptionBox.Text;
            switch (ProviderBox.SelectedIndex)
            {
                case 0:
                    var aws = AwsMethodBox.SelectedIndex == 0
                        ? AwsConnectionConfig.BuildFromProfile(_id, title, ProfileBox.Text.Trim(), BucketBox.Text.Trim(), description)
                        : AwsConnectionConfig.BuildFromCredentials(_id, title, AccessKeyIdBox.Text.Trim(), SecretAccessKeyBox.Password,
                            RegionBox.Text.Trim(), SessionTokenBox.Text.Trim(), description);
                    aws.BucketName = BucketBox.Text.Trim();
                    return aws;
                case 1:
                    return (AzureConnectionConfig.ConnectionMethod)AzureMethodBox.SelectedIndex switch
                    {
                        AzureConnectionConfig.ConnectionMethod.StorageAccountConnectionString =>
                            AzureConnectionConfig.BuildFromConnectionString(_id, title, ConnectionStringBox.Text.Trim(), description),
                        AzureConnectionConfig.ConnectionMethod.SharedAccessSignatureUrl =>
                            AzureConnectionConfig.BuildFromSASUrl(_id, title, AzureSasUrlBox.Text.Trim(), description),
                        _ => AzureConnectionConfig.BuildFromAccountNameAndKey(_id, title, AccountNameBox.Text.Trim(), AccountKeyBox.Password, description),
                    };
                default:
                    return new AzureBlobContainerConnectionConfig(_id, title, ContainerSasUrlBox.Text.Trim()) { Description = description };
            }
        }

        private void SaveClicked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
            {
                MessageBox.Show("Please enter a name for the connection.", "Cloud Connection", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var service = GroundModelCore.Resolve<ICloudConnectionService>();
            service.Add(BuildConnectionConfig());
            service.Save();
            DialogResult = true;
        }
    }
}
