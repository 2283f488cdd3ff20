/*
 * Runs a hidden WPF window with a tray icon that starts and watches over the device plugin
 * service. The constructor builds the window and calls StartService. StartService reads the
 * license mode, then starts background loops for license expiry, product-key polling and a
 * named-pipe heartbeat. It also starts the device plugin server and, for an https base address,
 * installs certificates and netsh bindings before the REST service starts. Product-key and license
 * results reach the window through the Dispatcher, and _licenseMode must be set before any
 * certificate is loaded. Closing after confirmation runs ShutdownService, and console session
 * changes stop or rebuild the device plugin server.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using Calbevex.BELVIZA.Utilities;
using System.Threading;
using Calbevex.BELVIZA.Licensing;
using System.Configuration;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Calbevex.BELVIZA.DevicePluginService.REST;
using System.Security;
using System.Threading.Tasks;

namespace Calbevex.BELVIZA.DevicePluginService
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Tray icon that stands in for the hidden window: clicking it shows the window, and
        /// ExpirationCheck uses it for license-expiry balloon tips.
        /// </summary>
        System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Token and task for the ExpirationCheck loop, which also ends by itself once the license
        /// has expired.
        /// </summary>
        CancellationTokenSource _expirationTokenSource;
        Task _expirationTask;
        /// <summary>
        /// Created by StartService and recreated by WndProc when the console reconnects; null means
        /// stopped, and both places test for null before creating a new one.
        /// </summary>
        DevicePluginServer _devicePluginServer;

        /// <summary>
        /// Token and task for the ServerHeartBeatCheck loop that pings the license named pipe.
        /// </summary>
        CancellationTokenSource _licenseServerTokenSource;
        Task _licenseServerHeartBeatTask;

        /// <summary>
        /// Token and task for the product-key polling loop in GetProductKeys(CancellationToken).
        /// </summary>
        CancellationTokenSource _productKeysTokenSource;
        Task _productKeysTask;
        /// <summary>
        /// RefreshProductKeysOnReconnect checks this flag every two minutes; setting it true causes
        /// one extra product-key refresh, after which that loop sets it back to false. Being
        /// static, it is shared by every MainWindow instance.
        /// </summary>
        public static bool RefreshProductKeys = false;
        /// <summary>
        /// Read from configuration in StartService; GetCertificateKey compares it against "LSA" and
        /// "MA", so it must be set before any certificate is loaded.
        /// </summary>
        string _licenseMode;

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                
                Loaded += MainWindow_Loaded;
                Closing += MainWindow_Closing;
                Closed += MainWindow_Closed;
                HideButton.Click += HideButton_Click; ;
                Topmost = false;
                WindowState = WindowState.Normal;
                // The window starts hidden, so only the tray icon is visible until it is clicked.
                Hide();

                string[] versionPieces = Assembly.GetExecutingAssembly().GetName().Version.ToString().Split('.');
                VersionBox.Text += " " + String.Join(".", versionPieces, 0, 4);

                CopyrightLbl.Content = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCopyrightAttribute), false)).Copyright;
                TrademarkLbl.Content = ((AssemblyTrademarkAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTrademarkAttribute), false)).Trademark;

                _notifyIcon = new NotifyIcon();
                _notifyIcon.Text = Title;

                var iconStream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Calbevex.BELVIZA.DevicePluginService;component/Person.ico")).Stream;
                _notifyIcon.Icon = new System.Drawing.Icon(iconStream);
                _notifyIcon.Visible = true;
                // Topmost is set before Show so the restored window comes to the front; any
                // exception here is discarded, so a tray click never reports an error.
                _notifyIcon.Click += (sender, args) =>
                {
                    try
                    {
                        Topmost = true;
                        Show();
                        WindowState = WindowState.Normal;
                    }
                    catch (Exception) { }
                };


                // Runs last, so any earlier failure in the constructor leaves the service
                // unstarted and puts the message in the status box.
                StartService();
            }
            catch (Exception exc)
            {
                Log.WriteError(exc);
                if (StatusBox != null)
                {
                    StatusBox.Text = String.Format(exc.Message);
                }
            }
        }
        /// <summary>
        /// Asks on every close, with No as the default button; answering No cancels the close, so
        /// neither Closed nor ShutdownService runs.
        /// </summary>
        void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(Strings.ExitConfirmation, "Exit Capture Manager?",
                                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// base.OnClosed raises the Closed event, so MainWindow_Closed runs ShutdownService before
        /// the application is shut down here.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            System.Windows.Application.Current.Shutdown();
        }

        /// <summary>
        /// Runs on the _productKeysTask thread: it refreshes keys at once, then every two minutes,
        /// or every CacheIntervalInHours hours when the license cache is enabled (a value of 4
        /// gives a four-hour gap). Cancellation is noticed only after a sleep ends.
        /// </summary>
        private void GetProductKeys(CancellationToken ctpk)
        {
            // The reconnect loop never ends, so it runs beside the polling loop below.
            Task.Factory.StartNew(RefreshProductKeysOnReconnect, TaskCreationOptions.LongRunning);
            TimeSpan ts = new TimeSpan(0, 2, 0);
            if (LicenseCache.Enabled)
            {
                ts = new TimeSpan(LicenseCache.CacheIntervalInHours, 0, 0);
            }

            while (!ctpk.IsCancellationRequested)
            {
                GetProductKeys();
                Thread.Sleep(ts);
            }
        }
        /// <summary>
        /// Never returns. Because it checks the flag only every two minutes, a set flag can wait up
        /// to two minutes before the refresh runs.
        /// </summary>
        private void RefreshProductKeysOnReconnect()
        {
            while (true)
            {
                if (RefreshProductKeys)
                {
                    GetProductKeys();
                    RefreshProductKeys = false;
                }
                Thread.Sleep(120000);  //2 minutes
            }
        }
        /// <summary>
        /// Does nothing once the license has expired. Otherwise it joins every product key line,
        /// each followed by a newline, and writes them to the ProductKeys box; Invoke blocks the
        /// calling thread until the UI thread has done so.
        /// </summary>
        private void GetProductKeys()
        {
            if (!License.Expired())
            {
                try
                {
                    StringBuilder productKeys = new StringBuilder();
                    foreach (string key in License.GetProductKeysInfo())
                    {
                        productKeys.Append(key + "\n");
                    }
                    this.Dispatcher.Invoke(() =>
                    {
                        ProductKeys.Text = productKeys.ToString();
                        if (StatusBox != null)
                        {
                            // Only the exact not-licensed text set by CheckLicense is replaced
                            // with the started message; any other status, such as a start error,
                            // stays as it is.
                            if (StatusBox.Text == Strings.ServiceNotLicensed)
                            {
                                StatusBox.Text = SR.GetString("ServiceStarted");
                            }
                        }
                    });
                }
                catch (Exception exc)
                {
                    // On failure the previous product key text stays on screen.
                    Log.WriteError(exc);
                }
            }

        }

        /// <summary>
        /// Runs once at startup when the license cache is disabled, or through the callback
        /// StartService hands to LicenseCache. A refused feature check is turned into an exception
        /// carrying Strings.ServiceNotLicensed, so refusals and errors alike become the status
        /// text, and GetProductKeys later replaces that exact text once keys load.
        /// </summary>
        private void CheckLicense(string featureID)
        {
            string status = string.Empty;
            try
            {
                try
                {
                    if (License.CheckFeatureId(featureID, 10))
                    {
                        GetProductKeys();
                        status = SR.GetString("ServiceStarted");
                    }
                    else
                    {
                        throw new Exception(Strings.ServiceNotLicensed); 
                    }
                }
                catch (Exception exc)
                {
                    Log.WriteError(exc);
                    status = exc.Message;
                }
            }
            finally
            {
                // The finally block posts the outcome in every case; BeginInvoke queues it on the
                // application dispatcher without waiting, so this method can run on a background
                // thread.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (StatusBox != null)
                        StatusBox.Text = status;
                }));
            }
        }

        /// <summary>
        /// Called from the constructor on the UI thread, which is why StatusBox is set directly at
        /// the end. The attribute lets the catch below also receive corrupted-state exceptions,
        /// which .NET Framework otherwise keeps from managed catch blocks.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void StartService()
        {
            try
            {
                string protocol = GetProtocolFromAddress();
                // Must come before OpenHTTPSConnection, because certificate loading reads
                // _licenseMode.
                _licenseMode = AppConfig.AppConfigHelper.GetLicenseMode();
                // Only a plain http base address in MA mode turns the license requirement off;
                // https or any other mode leaves it as it is.
                if (protocol.Equals("http", StringComparison.InvariantCultureIgnoreCase) && _licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
                {
                    License.LicenseRequired = false;
                    License.LicenseMode = "MA";
                }
                _expirationTokenSource = new CancellationTokenSource();
                CancellationToken ct = _expirationTokenSource.Token;


                //check license expiration
                _expirationTask = Task.Factory.StartNew(() => ExpirationCheck(ct), ct);

                String licenseFeature = "CMSERVER";
                
                //get license
                new LicenseCache(licenseFeature, () => CheckLicense(licenseFeature));
                //check local license
                if (!LicenseCache.Enabled)
                {
                    // With caching enabled, CheckLicense runs only through the callback passed to
                    // LicenseCache above; otherwise it runs once here on a pool thread.
                    Task.Factory.StartNew(() => CheckLicense(licenseFeature));
                }

                _productKeysTokenSource = new CancellationTokenSource();
                CancellationToken ctpk = _productKeysTokenSource.Token;
                _productKeysTask = Task.Factory.StartNew(() => GetProductKeys(ctpk), ctpk);


                // The device plugin server, the license named-pipe server and its heartbeat start
                // only when no server exists yet.
                if (_devicePluginServer == null)
                {
                    //start the server
                    _devicePluginServer = new DevicePluginServer(new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ip"]), Int32.Parse(ConfigurationManager.AppSettings["portnumber"])), this);
                    _devicePluginServer.Start();

                    //start named pipe server for license messages
                    Task.Factory.StartNew(() => LicenseMessageServer.StartLicenseMessageServer(LicenseMessageServer.ApplicationType.PluginService));
                    //start checking named pipe connection
                    _licenseServerTokenSource = new CancellationTokenSource();
                    CancellationToken ctls = _licenseServerTokenSource.Token;
                    _licenseServerHeartBeatTask = Task.Factory.StartNew(() => ServerHeartBeatCheck(ctls), ctls);
                }
                // For https, certificates, the URL reservation and the SSL binding are in place
                // before the REST service starts listening on that address.
                if (protocol.Equals("https", StringComparison.InvariantCultureIgnoreCase))
                {
                    OpenHTTPSConnection();
                }

                //start web server
                Calbevex.BELVIZA.DevicePluginService.REST.RESTService.Start(new System.Uri(AppConfig.AppConfigHelper.GetBaseAddressString()), this);
                Log.WriteInformation("Service started.");
                StatusBox.Text = SR.GetString("ServiceStarted");
            }
            catch (Exception exc)
            {
                // Steps already started, such as the background tasks, keep running after a
                // failure here.
                Log.WriteError(exc);
                if (StatusBox != null)
                    StatusBox.Text = String.Format(Strings.StartServiceError, exc.Message);
            }
        }

        /// <summary>
        /// Loads a certificate file using the password from GetCertificateKey; every caller takes
        /// the path from appSettings.
        /// </summary>
        private X509Certificate2 GetCertificate(string certificate)
        {
            return new X509Certificate2(certificate, GetCertificateKey());
        }

        private string GetCertificateKey()
        {
            // LSA mode reloads appSettings from disk before reading the encrypted password, so a
            // value written to the config file after startup is used. MA mode takes the key from
            // CertificateCrypto, and any other mode returns null, which loads the file with no
            // password.
            if (_licenseMode.Equals("LSA", StringComparison.InvariantCultureIgnoreCase))
            {
                ConfigurationManager.RefreshSection("appSettings");
                return CertificateCryptoPassword.Decrypt(ConfigurationManager.AppSettings["certificatePassword"]);
            }
            else if (_licenseMode.Equals("MA", StringComparison.InvariantCultureIgnoreCase))
            {
                return CertificateCrypto.getKey();
            }

            return null;
        }

        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role;
        /// under UAC a process that is not elevated gets false.
        /// </summary>
        private bool Administrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Undoes what LoadCerts installs. The certificate files load outside the try, so a load
        /// failure reaches the caller. As administrator, it removes the netsh binding, the URL
        /// reservation and the certificate only if the certificate is in the machine personal
        /// store, then the root certificate from the machine root store. The current user store is
        /// cleaned in every case. Only CryptographicException is caught, and it is logged as
        /// information.
        /// </summary>
        private void RemoveCerts()
        {
            X509Certificate2 rootCert = null;
            string rootCertificate = ConfigurationManager.AppSettings["rootCertificate"];
            if (!string.IsNullOrWhiteSpace(rootCertificate))
                rootCert = GetCertificate(rootCertificate);
            
            X509Certificate2 cert = GetCertificate(ConfigurationManager.AppSettings["certificate"]);
            try
            {
                //remove cert from store
                if (Administrator())
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    if (store.Certificates.Contains(cert))
                    {
                        //remove Certificate binding
                        RemoveCertificateToPortBinding(GetPortFromAddress());
                        //remove reservation
                        RemoveNamespaceForPort(GetPortFromAddress());
                        store.Remove(cert);
                    }
                    store.Close();

                    if (!string.IsNullOrWhiteSpace(rootCertificate))
                    {
                        X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        rootStore.Open(OpenFlags.ReadWrite);
                        if (rootStore.Certificates.Contains(rootCert))
                            rootStore.Remove(rootCert);

                        rootStore.Close();
                    }

                }

                X509Store userStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userStore.Open(OpenFlags.ReadWrite);
                if (userStore.Certificates.Contains(cert))
                {
                    userStore.Remove(cert);
                }
                userStore.Close();
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                Log.WriteInformation(Calbevex.BELVIZA.i10n.LocalLanguages.LocalLang.CertificateError + e.Message);
            }
        }

        /// <summary>
        /// Reinstalls on every https start: RemoveCerts clears earlier copies and bindings, then
        /// certutil imports the PFX files into the machine store. Next the URL reservation and SSL
        /// binding are added for the baseAddress port, and the certificate goes into the current
        /// user store. A one-second pause separates removal from re-import. Any failure is logged
        /// and StartService goes on to start the REST service.
        /// </summary>
        private void LoadCerts()
        {
            try
            {
                X509Certificate2 rootCert = null;
                string rootCertificate = ConfigurationManager.AppSettings["rootCertificate"];
                if (!string.IsNullOrWhiteSpace(rootCertificate))
                   rootCert = GetCertificate(rootCertificate);

                X509Certificate2 cert = GetCertificate(ConfigurationManager.AppSettings["certificate"]);

                //remove certificate binding to port
                RemoveCerts();

                Thread.Sleep(1000);

                //add cert to store
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                // Opened after RemoveCerts, so this check sees the certificate it removed as gone
                // and imports it again.
                store.Open(OpenFlags.ReadWrite);
                if (!store.Certificates.Contains(cert))
                {
                    
                    // One Process object is started once per PFX file with new arguments;
                    // WaitForExit makes each import finish before the next step, and its exit code
                    // is not read.
                    Process importPFXProcess = new Process();
                    importPFXProcess.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "certutil.exe");

                    if (!string.IsNullOrWhiteSpace(rootCertificate))
                    {
                        // When configured, the root PFX is imported before the server certificate;
                        // both use the same password from GetCertificateKey, passed through
                        // QuoteArgument.
                        importPFXProcess.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(rootCertificate));
                        importPFXProcess.Start(); //import pfx
                        importPFXProcess.WaitForExit();
                    }

                    importPFXProcess.StartInfo.Arguments = string.Format("-p {0} -importPFX {1}", QuoteArgument(GetCertificateKey()), QuoteArgument(ConfigurationManager.AppSettings["certificate"]));
                    importPFXProcess.Start(); //import pfx
                    importPFXProcess.WaitForExit();

                    //remove ca cert from store if present
                    if (!string.IsNullOrWhiteSpace(rootCertificate) && store.Certificates.Contains(rootCert))
                        store.Remove(rootCert);
                }

                store.Close();

                //Add persistent registry entries
                ReserveNamespaceForPort(GetPortFromAddress());
                //add Certificate binding
                BindCertificateToPort(GetPortFromAddress(), cert);

                X509Store userStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                userStore.Open(OpenFlags.ReadWrite);
                if (!userStore.Certificates.Contains(cert))
                    userStore.Add(cert);
                userStore.Close();
            }
            catch (Exception e)
            {
                Log.WriteError("LoadCerts");
                Log.WriteError(Calbevex.BELVIZA.i10n.LocalLanguages.LocalLang.CertificateError + e.Message);
            }
        }

        /// <summary>
        /// Wraps a value in double quotes so a Windows command line reads it as one argument.
        /// Backslashes are doubled only before a quote or the closing quote, and each quote gets
        /// one more backslash. For example a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and
        /// null or empty gives "".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value ?? string.Empty)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Doubling trailing backslashes keeps the closing quote from being read as escaped.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        private void RemoveNamespaceForPort(string port)
        {
            Process processor = new Process();
            processor.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            processor.StartInfo.Arguments = string.Format("http delete urlacl url=https://+:{0}/", port);
            processor.Start();
            processor.WaitForExit();
        }

        /// <summary>
        /// The SDDL grants generic execute to the well-known SID S-1-1-0 (Everyone), which lets a
        /// process that is not elevated listen on that prefix.
        /// </summary>
        private void ReserveNamespaceForPort(string port)
        {
            Process processor = new Process();
            processor.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            processor.StartInfo.Arguments = string.Format("http add urlacl url=https://+:{0}/ sddl=D:(A;;GX;;;S-1-1-0)", port);
            processor.Start();
            processor.WaitForExit();
        }

        private void BindCertificateToPort(string port, X509Certificate2 certificate)
        {
            Process processor = new Process();
            processor.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            processor.StartInfo.Arguments =
                string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={{{2}}} clientcertnegotiation=enable",
                    port, certificate.Thumbprint, "BDB0A156-72EB-406D-84A7-75AFEE201E7F");
            processor.Start();
            processor.WaitForExit();
        }

        /// <summary>
        /// RemoveCerts calls this before the certificate leaves the store.
        /// </summary>
        private void RemoveCertificateToPortBinding(string port)
        {
            Process processor = new Process();
            processor.StartInfo.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "netsh.exe");
            processor.StartInfo.Arguments = string.Format("http delete sslcert ipport=0.0.0.0:{0} ", port);
            processor.Start();
            processor.WaitForExit();
        }

        /// <summary>
        /// Gets the port from the baseAddress in the appSettings
        /// </summary>
        /// <returns></returns>
        private string GetPortFromAddress()
        {
            Uri address = new Uri(ConfigurationManager.AppSettings["baseAddress"]);
            return Convert.ToString(address.Port);
        }

        private string GetProtocolFromAddress()
        {
            // Uri.Scheme is lower case, such as "https". StartService compares it against "http"
            // and "https" ignoring case, so any other scheme triggers neither the MA exemption nor
            // certificate setup.
            Uri address = new Uri(ConfigurationManager.AppSettings["baseAddress"]);
            return address.Scheme;
        }

        private void OpenHTTPSConnection()
        {
            LoadCerts();
        }

        /// <summary>
        /// Pings the plugin service's license named pipe every 30 seconds. Any reply other than
        /// "ack" starts a new pipe server on a pool thread and logs a warning. Sleeping first gives
        /// the server started by StartService time to come up. The loop ends on license expiry or
        /// cancellation, and an error skips only one round.
        /// </summary>
        private void ServerHeartBeatCheck(CancellationToken ctls)
        {
            while (!License.Expired() && !ctls.IsCancellationRequested)
            {
                try
                {
                    Thread.Sleep(30 * 1000);
                    
                    string response = LicenseMessageServer.NamedPipeAction(LicenseMessageServer.ApplicationType.PluginService.ToString(), "ping");
                    if (response != "ack")
                    {
                        //restart plugin service license server
                        Task.Factory.StartNew(() => LicenseMessageServer.StartLicenseMessageServer(LicenseMessageServer.ApplicationType.PluginService));
                        Log.WriteWarning(string.Format("Named pipe {0} not responding. Restarting...", LicenseMessageServer.ApplicationType.PluginService.ToString()));
                    }
                }
                catch (Exception x)
                {
                    Log.WriteError(x);
                }
            }
        }

        /// <summary>
        /// Runs when the window closes and from ExpirationCheck on expiry, so it may run on a
        /// background thread. Each stage has its own try, so a failed license check-in still stops
        /// the servers. The final status update discards any exception it raises.
        /// </summary>
        private void ShutdownService()
        {
            Log.WriteInformation("Shutting down service");
            try
            {
                License.Checkin();
            }
            catch (Exception x)
            {
                Log.WriteError(x);
            }
            
            try
            {
                if (_devicePluginServer != null)
                {
                    _devicePluginServer.Stop();
                    // Cleared so WndProc's console-connect branch can build a fresh server.
                    _devicePluginServer = null;
                }
                RESTService.Stop();
            }
            catch (Exception e)
            {
                Log.WriteError(e);
            }
            
            Log.WriteInformation("Service closed.");
            try
            {
                StatusBox.Text = SR.GetString("ServiceStopped");
            }
            catch (Exception) { }
        }
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            try
            {
                ShutdownService();
            }
            catch (Exception x)
            {
                Log.WriteError(x);
            }
        }

        /// <summary>
        /// Minimizing hides the window instead of leaving it on the taskbar; a tray icon click
        /// brings it back.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.Hide();
            }
            base.OnStateChanged(e);
        }

        /// <summary>
        /// Hides without closing, so no confirmation is asked and the service keeps running.
        /// </summary>
        private void HideButton_Click(object sender, RoutedEventArgs e)
        {
            Hide();
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Marking the exception handled keeps the dispatcher running instead of letting it end the
        /// application.
        /// </summary>
        void Dispatcher_UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.WriteError(this.GetType() + " - Unhandled Exception" + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
            e.Handled = true;

        }
        /// <summary>
        /// UnhandledExceptionEventArgs has no Handled flag, so this can only log the message.
        /// </summary>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            Log.WriteError(this.GetType() + " - Uncaught Thread Exception" + Environment.NewLine + ex.Message + Environment.NewLine);
        }

        /// <summary>
        /// WM_WTSSESSION_CHANGE reaches WndProc only when the window is registered for session
        /// notifications of its own session (NOTIFY_FOR_THIS_SESSION, 0).
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists from this point on, so the hook and session registration
            // are added here rather than in the constructor.
            var source = System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);
            WTSRegisterSessionNotification(source.Handle, 0);
        }

        [System.Runtime.InteropServices.DllImport("wtsapi32.dll")]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        /// <summary>
        /// Acts only on WM_WTSSESSION_CHANGE (0x2B1). On console disconnect (0x2) the device plugin
        /// server is stopped and cleared; on console connect (0x1) a new one is built from the same
        /// ip and portnumber settings as StartService. The REST service, pipe server and background
        /// loops are left alone. Returning zero without setting handled lets WPF process every
        /// message as usual.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == 0x2B1)
                {
                    Log.WriteInformation("WM_WTSSESSION_CHANGE");
                    switch (wParam.ToInt32())
                    {
                        case 0x2:
                            if (_devicePluginServer != null)
                            {
                                _devicePluginServer.Stop();
                                _devicePluginServer = null;
                            }

                            Log.WriteInformation("Service closed console.");
                            break;
                        case 0x1:
                            if (_devicePluginServer == null)
                            {
                                _devicePluginServer = new DevicePluginServer(new IPEndPoint(IPAddress.Parse(ConfigurationManager.AppSettings["ip"]), Int32.Parse(ConfigurationManager.AppSettings["portnumber"])), this);
                                _devicePluginServer.Start();
                                Log.WriteInformation("Service started.");
                                StatusBox.Text = SR.GetString("ServiceStarted");
                            }
                            break;
                    }
                }
                return IntPtr.Zero;
            }
            catch (Exception x)
            {
                Log.WriteError(Strings.WndProcError);
                Log.WriteError(x);
                if (StatusBox != null)
                    StatusBox.Text = Strings.WndProcError + x.Message;
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Checks every five seconds until the license expires or cancellation is requested. When
        /// HasRemainingTime(30) is false, a 30-second balloon shows the expiry date, then re-arms
        /// an hour later. Shown at time T, the flag clears on the first check after T plus one
        /// hour, and the balloon shows again on the next round.
        /// </summary>
        private void ExpirationCheck(CancellationToken ct)
        {           
            bool ExpirationBallonTipDone = false;
            DateTime lastExpirationMessage = DateTime.Now;
            while (!License.Expired() && !ct.IsCancellationRequested)
            {
                if (!ExpirationBallonTipDone && !License.HasRemainingTime(30))
                {
                    _notifyIcon.ShowBalloonTip(30000,
                        Strings.LicenseExpirationTitle,
                        string.Format(Strings.LicenseExpirationDate, License.GetExpireDate().ToString()),
                        ToolTipIcon.Warning);
                    ExpirationBallonTipDone = true;
                    lastExpirationMessage = DateTime.Now;
                }

                Thread.Sleep(5000);
                if (DateTime.Now.CompareTo(lastExpirationMessage.AddHours(1)) > 0)
                {
                    ExpirationBallonTipDone = false;
                }
            }
            // Shuts down only when the loop ended on expiry, not on cancellation.
            if (License.Expired())
            {
                ShutdownService();
            }
        }
    }
}
