using System;
using System.Net;
using System.Net.Mail;
using System.Diagnostics;

using Melretro.SQLsafe.Shared.Encryption;

namespace Melretro.SQLsafe.Shared.Service.Management
{
    /// <summary>
    /// Simple encapsulation of the SMTP notification server settings, so they may be set/get together.
    /// </summary>
    [Serializable]
    public sealed class SmtpNotificationSettings
    {
        /// <summary>
        /// Standard SMTP port, used when nothing else is configured.
        /// </summary>
        public const int DefaultServerPort = 25;
        
        #region Properties

        private bool smtpEnabled;

        private string messageSenderName;
        private string messageReplyToAddress;
        private MailPriority messagePriority;

        private string serverAddress;
        private int serverPort;
        private bool serverSSL;

        private bool serverAuthEnabled;
        private string serverAuthUsername;
        private string serverAuthPassword;

        #endregion Properties

        /// <summary>
        /// Initializes a new instance of the <see cref="SmtpNotificationSettings" /> class.
        /// </summary>
        public SmtpNotificationSettings()
        {
            this.smtpEnabled = false;
            this.messageSenderName = "SQLsafe Event Notification";
            this.messageReplyToAddress = String.Empty;
            this.messagePriority = MailPriority.Normal;

            this.serverAddress = String.Empty;
            this.serverPort = DefaultServerPort;
            // SSL is on by default; servers without TLS need this turned off explicitly.
            this.serverSSL = true;

            this.serverAuthEnabled = false;
            this.serverAuthUsername = String.Empty;
            this.serverAuthPassword = String.Empty;
        }

        /// <summary>
        /// Parameterized private constructor to facilitate safe cloning.
        /// </summary>
        private SmtpNotificationSettings(SmtpNotificationSettings original)
        {
            // Field-by-field copy; all fields are strings or value types, so the copy shares no
            // mutable state with the original.
            this.smtpEnabled = original.smtpEnabled;
            this.messageSenderName = original.messageSenderName;
            this.messageReplyToAddress = original.messageReplyToAddress;
            this.messagePriority = original.messagePriority;

            this.serverAddress = original.serverAddress;
            this.serverPort = original.serverPort;
            this.serverSSL = original.serverSSL;

            this.serverAuthEnabled = original.serverAuthEnabled;
            this.serverAuthUsername = original.serverAuthUsername;
            this.serverAuthPassword = original.serverAuthPassword;
        }

        //--------------------------------------------------
        //Basic notification setting properties
        //--------------------------------------------------

        /// <summary>
        /// Gets or sets a value indicating whether [SMTP enabled].
        /// </summary>
        /// <value><c>true</c> if [SMTP enabled]; otherwise, <c>false</c>.</value>
        public bool SmtpEnabled
        {
            get { return this.smtpEnabled; }
            set { this.smtpEnabled = value; }
        }

        /// <summary>
        /// Gets or sets the name of the message sender.
        /// </summary>
        /// <value>The name of the message sender.</value>
        public string MessageSenderName
        {
            // Getters map null to empty, covering data that bypassed the setters, such as
            // deserialized objects.
            get { return this.messageSenderName ?? String.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "MessageSenderName");
                this.messageSenderName = value;
            }
        }

        /// <summary>
        /// Gets or sets the message reply to address.
        /// </summary>
        /// <value>The message reply to address.</value>
        public string MessageReplyToAddress
        {
            get { return this.messageReplyToAddress ?? String.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "MessageReplyToAddress");
                this.messageReplyToAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the message priority.
        /// </summary>
        /// <value>The message priority.</value>
        public MailPriority MessagePriority
        {
            get { return this.messagePriority; }
            set { this.messagePriority = value; }
        }

        //--------------------------------------------------
        //Server settings properties
        //--------------------------------------------------

        /// <summary>
        /// Gets or sets the server address.
        /// </summary>
        /// <value>The server address.</value>
        public string ServerAddress
        {
            get { return this.serverAddress ?? String.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "ServerAddress");
                this.serverAddress = value;
            }
        }

        /// <summary>
        /// Gets or sets the server port.
        /// </summary>
        /// <value>The server port.</value>
        public int ServerPort
        {
            get { return this.serverPort; }
            set
            {
                // Only a lower bound of 1 is enforced; values above 65535 are accepted here.
                ArgumentHelper.AssertNotOutOfRange(value, 1, int.MaxValue, "ServerPort");
                this.serverPort = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [server SSL].
        /// </summary>
        /// <value><c>true</c> if [server SSL]; otherwise, <c>false</c>.</value>
        public bool ServerSSL
        {
            get { return this.serverSSL; }
            set { this.serverSSL = value; }
        }


        //--------------------------------------------------
        //Authorization settings properties
        //--------------------------------------------------

        /// <summary>
        /// Gets or sets a value indicating whether [server auth enabled].
        /// </summary>
        /// <value><c>true</c> if [server auth enabled]; otherwise, <c>false</c>.</value>
        public bool ServerAuthEnabled
        {
            get { return this.serverAuthEnabled; }
            set { this.serverAuthEnabled = value; }
        }

        /// <summary>
        /// Gets or sets the server auth username.
        /// </summary>
        /// <value>The server auth username.</value>
        public string ServerAuthUsername
        {
            get { return this.serverAuthUsername ?? String.Empty; }
            set
            {
                ArgumentHelper.AssertNotNull(value, "ServerAuthUsername");
                this.serverAuthUsername = value;
            }
        }
        /// <summary>
        /// Gets or sets the server auth password.
        /// </summary>
        /// <value>The server auth password.</value>
        public string ServerAuthPassword
        {
            get
            {
                // Returns null when no password is stored, even though the setter stores an empty
                // string, so callers must handle null.
                return string.IsNullOrEmpty(serverAuthPassword) ? null : EncryptionHelper.QuickDecrypt(serverAuthPassword);
            }
            set
            {
                // Null is rejected, while an empty string clears the stored password.
                ArgumentHelper.AssertNotNull(value, "ServerAuthPassword");
                if (!string.IsNullOrEmpty(value))
                    serverAuthPassword = EncryptionHelper.QuickEncrypt(value, false);
                else
                    serverAuthPassword = string.Empty;

            }
        }

        /// <summary>
        /// Returns the encrypted password.  This method is great for testing purposes to make
        /// sure that the alert server's passwords are encrypted
        /// </summary>
        /// <returns></returns>
        internal string ServerAuthPasswordEncrypted
        {
            // Raw encrypted form; assigning here bypasses encryption, so the value must already be
            // encrypted.
            get { return this.serverAuthPassword; }
            set { this.serverAuthPassword = value; }
        }

        /// <summary>
        /// Creates a new <see cref="SmtpNotificationSettings"/> object that is a copy of a this instance.
        /// </summary>
        /// <returns></returns>
        public SmtpNotificationSettings Copy()
        {
            return new SmtpNotificationSettings(this);
        }

        /// <summary>
        /// Creates a configured <see cref="SmtpClient"/> instance for sending alert emails.
        /// </summary>
        /// <returns>A configured <see cref="SmtpClient"/> instance.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "The SmtpClient instance is intentionally returned.")]
        public SmtpClient CreateClient()
        {
            try
            {
                var smtpClient = new SmtpClient(this.ServerAddress,this.ServerPort);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtpClient.EnableSsl = this.ServerSSL;
                // Set before Credentials so only the explicit credentials, or none, are used.
                smtpClient.UseDefaultCredentials = false;
                
                //determine if server authentication should be used
                if (this.ServerAuthEnabled)
                {
                    //check for a slash that indicates a domain in the username
                    var split = this.ServerAuthUsername.Split('\\');

                    //apply user name/password/domain
                    smtpClient.Credentials = split.Length > 1
                        ? new NetworkCredential(split[1], this.ServerAuthPassword, split[0])
                        : new NetworkCredential(this.ServerAuthUsername, this.ServerAuthPassword);
                }
                else
                {
                    //no server authentication - use default credentials here
                    smtpClient.Credentials = null;
                }
                return smtpClient;
            }
            catch (Exception ex)
            {
                Debug.Fail("Unexpected error in SmtpClient.CreateClient()!", ex.ToString());
                throw;
            }
        }
    }
}
