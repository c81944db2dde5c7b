/*
 * Runs as a Linux background agent that identifies the machine to a remote server over HTTP POST
 * and then reports inventory, heartbeats and login activity. Main loads config.json and registers
 * Ctrl+C and SIGTERM handlers. It then starts three background loops: Ticker once a minute, an SSH
 * journal follower, and a session poller every five seconds, while the main thread sleeps until
 * running turns false. Ticker walks a fixed sequence gated by static flags (identification, boot,
 * basic details, external details), and each step is retried on later ticks until the server
 * accepts it. Every message goes through SendPayload, which adds the wsid and token fields; the
 * token is stored AES-encrypted in the config under a key derived from the machine id.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net.NetworkInformation;

class LinuxService
{
    /// <summary>
    /// Shared stop flag read by Main, Ticker and both monitors; the Ctrl+C and SIGTERM handlers
    /// clear it, after which each loop ends at its next check.
    /// </summary>
    static bool running = true;
    static bool isNetworkAvailable = false;
    /// <summary>
    /// Set only while HardwareIdentification is waiting for its reply; Ticker starts identification
    /// only when both this and identificationDone are false.
    /// </summary>
    static bool identificationPending = false;
    static bool identificationDone = false;
    /// <summary>
    /// The three *Sent flags become true only when the server answers exactly "OK". A failed or
    /// rejected step is therefore retried on the next tick, and every later step keeps waiting for
    /// it.
    /// </summary>
    static bool bootMessageSent = false;
    static bool basicHardwareDetailsSent = false;
    static bool externalDetailsSent = false;
    /// <summary>
    /// Counts ticks with no route, which is about one per minute because of Ticker's 60 second
    /// sleep; it is reported and reset on the first tick that finds a route again.
    /// </summary>
    static int networkLossCounter = 0;
    static string serverUrl = "";
    /// <summary>
    /// Server-assigned id. It is loaded from config, replaced by the identification reply, and
    /// written into every payload by SendPayload.
    /// </summary>
    static string wsid = "";
    static string channel = "linux";
    static bool isLoggingEnabled = false;
    static bool IgnoreUnsafeServer = false;
    /// <summary>
    /// Plain token as decrypted by LoadConfiguration; it stays empty when none is stored or when
    /// decryption fails.
    /// </summary>
    static string apiToken = "";
    /// <summary>
    /// Resolved against the application's base directory, so the config is found next to the
    /// executable whatever the working directory is.
    /// </summary>
    static string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

    /// <summary>
    /// JSON shape of config.json. Every property is a string, so Logging and IgnoreUnsafeServer
    /// hold text such as "true" that LoadConfiguration parses. Keys must match these property
    /// names, since the serializer is used with default options.
    /// </summary>
    class Config
    {
        public string WSID { get; set; }
        public string ServerUrl { get; set; }
        public string Channel { get; set; }
        public string Logging { get; set; }
        public string IgnoreUnsafeServer { get; set; }
        public string EncryptedToken { get; set; }
    }

    /// <summary>
    /// Kept referenced for the life of the process, because disposing a PosixSignalRegistration
    /// removes its handler.
    /// </summary>
    static PosixSignalRegistration sigtermRegistration;

    static void Main(string[] args)
    {
        // Token-setting mode. Configuration is loaded first so the logging flag is known, then the
        // encrypted token is written and the process exits without starting any loop.
        if (args.Length == 2 && args[0] == "--set-token")
        {
            LoadConfiguration();
            SaveToken(args[1]);
            Console.WriteLine("Token stored (encrypted) in " + configPath);
            return;
        }

        LoadConfiguration();

        if (isLoggingEnabled)
            Console.WriteLine("Service starting...");

        // Setting e.Cancel keeps the process alive so the shutdown event can be posted; clearing
        // running afterwards lets Main's loop end.
        Console.CancelKeyPress += async (sender, e) =>
        {
            e.Cancel = true;
            await OnShutdown();
            running = false;
        };

        // Posts "service stopped" and blocks for at most 5 seconds, ignoring any failure, then
        // clears running. context.Cancel is left false, so the runtime's default SIGTERM handling
        // follows.
        sigtermRegistration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            try
            {
                SendPayload(new Dictionary<string, string> { { "event", "service stopped" } }).Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception) { }
            running = false;
        });

        if (isLoggingEnabled)
        {
            Console.WriteLine("Server: " + serverUrl);
            Console.WriteLine("WSID: " + wsid);
            Console.WriteLine("channel: " + channel);
        }

        // Seeds the flag before the first tick; Ticker and SendPayload recheck it on every use.
        isNetworkAvailable = CheckNetworkAvailability();

        // Ticker runs on the thread pool; the SSH and session monitors start right after it and
        // run alongside it.
        Task.Run(Ticker);

        StartSshMonitor();
        StartSessionMonitor();

        // Only keeps the process alive; shutdown is noticed within about one second of running
        // being cleared.
        while (running)
        {
            Thread.Sleep(1000);
        }
    }

    /// <summary>
    /// /proc/net/route begins with a header line, so more than one line means at least one route
    /// exists. This says nothing about whether the server itself is reachable, and any read failure
    /// counts as offline.
    /// </summary>
    static bool CheckNetworkAvailability()
    {
        try
        {
            string[] lines = File.ReadAllText("/proc/net/route").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 1;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Conditions are checked in order after each await, so one tick can advance several steps.
    /// When the server replies OK every time, the first tick runs identification, boot, basic,
    /// external and a heartbeat in a row.
    /// </summary>
    static async Task Ticker()
    {
        while (running)
        {
            isNetworkAvailable = CheckNetworkAvailability();

            if (!identificationDone && !identificationPending)
            {
                await HardwareIdentification();
            }
            // Boot also needs a non-empty wsid, which a successful identification normally
            // supplies.
            if (identificationDone && !bootMessageSent && !string.IsNullOrEmpty(wsid))
            {
                await SendBoot();
            }
            if (identificationDone && bootMessageSent && !basicHardwareDetailsSent)
            {
                await SendBasicEnvironmentDetails();
            }
            if (identificationDone && basicHardwareDetailsSent && !externalDetailsSent)
            {
                await SendExternalDetails();
            }
            // Heartbeats start only once the boot event has been accepted.
            if (isNetworkAvailable && bootMessageSent)
            {
                await SendHeartbeat();
            }
            if (!isNetworkAvailable)
            {
                networkLossCounter += 1;
            }
            // Example: three offline ticks raise the counter to 3, and the next online tick posts
            // "network loss for 3 minute(s)" and resets it. This event does not wait for the boot
            // step.
            if (isNetworkAvailable && networkLossCounter > 0)
            {
                string description = "network loss for " + networkLossCounter + " minute(s)";
                await SendPayload(new Dictionary<string, string> { { "event", "network loss" }, { "description", description } });
                networkLossCounter = 0;
            }

            Thread.Sleep(60000);
        }
    }

    /// <summary>
    /// Sends hardware identifiers together with the previously stored wsid, and adopts the server's
    /// reply body as the new wsid. SendPayload overwrites the "wsid" key with the current wsid, so
    /// the value listed here is replaced before sending.
    /// </summary>
    static async Task HardwareIdentification()
    {
        if (isLoggingEnabled)
            Console.WriteLine("Identification...");

        identificationPending = true;

        string response = await SendPayload(new Dictionary<string, string>
        {
            { "event", "identification" },
            { "uuid", GetUUID() },
            { "mac", GetFirstMAC() },
            { "board", GetMotherboardSerial() },
            { "product", GetSerialNumber() },
            { "hostname", GetHostName() },
            { "stored_wsid", wsid },
            { "wsid", "ID" }
        });

        if (isLoggingEnabled)
            Console.WriteLine("Response: " + response);

        // An empty reply (no route) or one starting with "ERROR: " (transport or HTTP failure)
        // leaves both flags false so the next tick retries. A body of exactly "ERROR" ends the
        // process with exit code 1, and any other body is taken as the wsid and persisted.
        if (!string.IsNullOrEmpty(response) && !response.StartsWith("ERROR: "))
        {
            if (response == "ERROR")
            {
                Environment.Exit(1);
            }
            wsid = response;
            identificationPending = false;
            identificationDone = true;
            SaveConfiguration();
        }
        else
        {
            identificationPending = false;
        }
    }

    /// <summary>
    /// Only an exact "OK" body marks the boot as delivered.
    /// </summary>
    static async Task SendBoot()
    {
        string response = await SendPayload(new Dictionary<string, string>
        {
            { "event", "boot" },
            { "description", "service started" }
        });

        if (response == "OK")
            bootMessageSent = true;
    }

    /// <summary>
    /// firstmac and activemac both come from GetFirstMAC, so they always carry the same value.
    /// </summary>
    static async Task SendBasicEnvironmentDetails()
    {
        string response = await SendPayload(new Dictionary<string, string>
        {
            { "event", "basic" },
            { "hostname", GetHostName() },
            { "uuid", GetUUID() },
            { "firstmac", GetFirstMAC() },
            { "activemac", GetFirstMAC() },
            { "motherboardserial", GetMotherboardSerial() },
            { "os", GetOSVersion() },
            { "wu_installed", GetLastUpdateInstalled() },
            { "wu_checked", GetLastUpdateCheck() },
            { "ram", GetTotalMemory() },
            { "cpu", GetCPUInfo() },
            { "hardware", GetHardwareInfo() },
            { "service_version", GetServiceVersion() },
            { "os_drive_size", GetOSDriveSize() },
            { "os_drive_free_space", GetOSDriveFreeSpace() },
            { "bootup_at", GetBootTime() },
            { "channel", channel },
            { "serial", GetSerialNumber() }
        });

        if (response == "OK")
            basicHardwareDetailsSent = true;
    }

    /// <summary>
    /// Each value is either a comma-separated list (ips, dns) or a JSON array string built by the
    /// matching getter.
    /// </summary>
    static async Task SendExternalDetails()
    {
        string response = await SendPayload(new Dictionary<string, string>
        {
            { "event", "external" },
            { "ips", GetIPAddresses() },
            { "dns", GetDnsAddresses() },
            { "accounts", GetUserAccounts() },
            { "disks", GetHardDrives() },
            { "printers", GetPrinters() },
            { "monitors", GetMonitors() }
        });

        if (response == "OK")
            externalDetailsSent = true;
    }

    /// <summary>
    /// The reply is ignored, so a failed heartbeat is simply repeated on the next tick.
    /// </summary>
    static async Task SendHeartbeat()
    {
        await SendPayload(new Dictionary<string, string>
        {
            { "event", "heartbeat" },
        });
    }

    /// <summary>
    /// Used by the Ctrl+C handler; its reply is not checked.
    /// </summary>
    static async Task OnShutdown()
    {
        await SendPayload(new Dictionary<string, string>
        {
            { "event", "shutdown" }
        });
    }

    /// <summary>
    /// Mutates the caller's dictionary by adding wsid and token, then POSTs it form-url-encoded to
    /// serverUrl. It returns "" when there is no route and the body on a 2xx status. Any exception,
    /// including a non-success status raised by EnsureSuccessStatusCode, yields "ERROR: " plus the
    /// message.
    /// </summary>
    static async Task<string> SendPayload(Dictionary<string, string> payload)
    {
        isNetworkAvailable = CheckNetworkAvailability();
        if (!isNetworkAvailable)
        {
            // Printed even when logging is off.
            Console.WriteLine("Network unavailable.");
            return "";
        }

        if (isLoggingEnabled)
            Console.WriteLine("Sending payload...");
        if (payload.ContainsKey("event") && isLoggingEnabled)
            Console.WriteLine("Event: " + payload["event"]);

        payload["wsid"] = wsid;
        payload["token"] = apiToken;

        FormUrlEncodedContent content = new FormUrlEncodedContent(payload);

        try
        {
            HttpClientHandler handler = new HttpClientHandler();
            // Accepts a certificate with no policy errors. When issuer equals subject, it also
            // accepts despite errors if IgnoreUnsafeServer is true; otherwise any error rejects
            // the connection.
            handler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) =>
            {
                if (cert != null && cert.Issuer == cert.Subject)
                {
                    if (IgnoreUnsafeServer) return true;
                }
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            };

            using HttpClient client = new HttpClient(handler);
            // A new client and handler is built for each request, and ConnectionClose asks the
            // server to close the connection after the response.
            client.DefaultRequestHeaders.ConnectionClose = true;

            HttpResponseMessage response = await client.PostAsync(serverUrl, content);
            response.EnsureSuccessStatusCode();

            string result = await response.Content.ReadAsStringAsync();
            if (isLoggingEnabled)
                Console.WriteLine("Server Response: " + result);
            return result;
        }
        catch (Exception ex)
        {
            if (isLoggingEnabled)
                Console.WriteLine("ERROR: " + ex.Message);
            return "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Only non-empty config values override the defaults. bool.TryParse accepts "true" and "false"
    /// in any case, so "True" enables logging while "1" or "yes" disables it. Permissions are
    /// applied even when the file is absent, in which case the attempt fails and is only logged.
    /// </summary>
    static void LoadConfiguration()
    {
        if (File.Exists(configPath))
        {
            string json = File.ReadAllText(configPath);
            var config = JsonSerializer.Deserialize<Config>(json);

            if (config != null)
            {
                if (!string.IsNullOrEmpty(config.WSID)) wsid = config.WSID;
                if (!string.IsNullOrEmpty(config.ServerUrl)) serverUrl = config.ServerUrl;
                if (!string.IsNullOrEmpty(config.Channel)) channel = config.Channel;
                // Logging is parsed before the token so a decryption error is reported according
                // to the file's own setting.
                if (!string.IsNullOrEmpty(config.Logging)) isLoggingEnabled = bool.TryParse(config.Logging, out bool log) && log;
                if (!string.IsNullOrEmpty(config.IgnoreUnsafeServer)) IgnoreUnsafeServer = bool.TryParse(config.IgnoreUnsafeServer, out bool ig) && ig;

                // A token that cannot be decrypted, for example one written under a different
                // machine id, is cleared rather than failing startup.
                if (!string.IsNullOrEmpty(config.EncryptedToken))
                {
                    try
                    {
                        apiToken = DecryptWithMachineKey(config.EncryptedToken);
                    }
                    catch (Exception ex)
                    {
                        if (isLoggingEnabled)
                            Console.WriteLine("Could not decrypt stored token: " + ex.Message);
                        apiToken = "";
                    }
                }
            }
        }
        EnsureConfigFilePermissions();
    }

    /// <summary>
    /// Updates only WSID in an existing, parseable file; if the file is missing or anything throws,
    /// nothing is written. Other known fields survive the round trip, but keys unknown to Config
    /// are dropped on re-serialization.
    /// </summary>
    static void SaveConfiguration()
    {
        if (File.Exists(configPath))
        {
            try
            {
                string json = File.ReadAllText(configPath);
                var config = JsonSerializer.Deserialize<Config>(json);
                if (config != null)
                {
                    config.WSID = wsid;
                    json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(configPath, json);
                    EnsureConfigFilePermissions();
                }
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Creates the file when missing and keeps the other fields. Unlike SaveConfiguration,
    /// exceptions here propagate to Main.
    /// </summary>
    static void SaveToken(string plainToken)
    {
        Config config = new Config();
        if (File.Exists(configPath))
        {
            string json = File.ReadAllText(configPath);
            config = JsonSerializer.Deserialize<Config>(json) ?? new Config();
        }
        config.EncryptedToken = EncryptWithMachineKey(plainToken);
        string updated = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(configPath, updated);
        EnsureConfigFilePermissions();
    }

    /// <summary>
    /// Restricts the file to owner read and write (mode 600). A failure is only logged, so the
    /// caller continues.
    /// </summary>
    static void EnsureConfigFilePermissions()
    {
        try
        {
            File.SetUnixFileMode(configPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch (Exception ex)
        {
            if (isLoggingEnabled)
                Console.WriteLine("Could not set config file permissions: " + ex.Message);
        }
    }

    /// <summary>
    /// Derives a 32-byte AES-256 key by hashing the trimmed /etc/machine-id text with a fixed
    /// suffix, or a fixed fallback string when that file is absent. A stored token therefore
    /// decrypts only on a machine with the same id.
    /// </summary>
    static byte[] GetMachineKey()
    {
        string machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "fallback-evdatix-key";
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes(machineId + ":garbevia"));
    }

    /// <summary>
    /// Output is base64 of the 16-byte random IV followed by the ciphertext, using Aes defaults
    /// (CBC with PKCS7 padding). Closing the CryptoStream at the end of the using block flushes the
    /// final padded block, which must happen before ms.ToArray; ToArray still works on the closed
    /// MemoryStream.
    /// </summary>
    static string EncryptWithMachineKey(string plainText)
    {
        byte[] key = GetMachineKey();
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        using var ms = new MemoryStream();
        ms.Write(aes.IV, 0, aes.IV.Length);
        using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
        using (var sw = new StreamWriter(cs))
        {
            sw.Write(plainText);
        }
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Reverses EncryptWithMachineKey by reading the first 16 bytes as the IV and decrypting the
    /// rest. Input shorter than 16 bytes throws, and a wrong key usually surfaces as a padding
    /// CryptographicException, which LoadConfiguration catches.
    /// </summary>
    static string DecryptWithMachineKey(string cipherTextBase64)
    {
        byte[] key = GetMachineKey();
        byte[] cipherBytes = Convert.FromBase64String(cipherTextBase64);
        using var aes = Aes.Create();
        aes.Key = key;
        byte[] iv = new byte[16];
        Array.Copy(cipherBytes, 0, iv, 0, 16);
        aes.IV = iv;
        using var decryptor = aes.CreateDecryptor();
        using var ms = new MemoryStream(cipherBytes, 16, cipherBytes.Length - 16);
        using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
        using var sr = new StreamReader(cs);
        return sr.ReadToEnd();
    }

    /// <summary>
    /// Falls back to "0" when the assembly carries no version.
    /// </summary>
    static string GetServiceVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0";
    }

    /// <summary>
    /// Returns "" only when the file is missing; a read error such as denied access propagates.
    /// </summary>
    static string GetUUID()
    {
        if (!File.Exists("/sys/class/dmi/id/product_uuid"))
            return "";
        return File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
    }

    /// <summary>
    /// Joins vendor and product name and trims the result. A vendor with no product name gives just
    /// the vendor, and if both are missing the result is "Unknown Hardware".
    /// </summary>
    static string GetHardwareInfo()
    {
        string manufacturer = File.Exists("/sys/class/dmi/id/sys_vendor") ? File.ReadAllText("/sys/class/dmi/id/sys_vendor").Trim() : "";
        string model = File.Exists("/sys/class/dmi/id/product_name") ? File.ReadAllText("/sys/class/dmi/id/product_name").Trim() : "";
        string hardware = (manufacturer + " " + model).Trim();
        return string.IsNullOrEmpty(hardware) ? "Unknown Hardware" : hardware;
    }

    /// <summary>
    /// df reports 1K blocks by default, so dividing by 1024 twice gives whole GiB, for example
    /// 104857600 becomes 100. Output that is not numeric throws FormatException, which is not
    /// caught here.
    /// </summary>
    static string GetOSDriveSize()
    {
        Process process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "bash",
                Arguments = "-c \"df --output=size / | tail -n 1\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.Start();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (long.Parse(output.Trim()) / 1024 / 1024).ToString();
    }

    /// <summary>
    /// Same conversion as GetOSDriveSize, applied to the available space on the root filesystem.
    /// </summary>
    static string GetOSDriveFreeSpace()
    {
        Process process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "bash",
                Arguments = "-c \"df --output=avail / | tail -n 1\"",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };
        process.Start();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (long.Parse(output.Trim()) / 1024 / 1024).ToString();
    }

    /// <summary>
    /// The first field of /proc/uptime is seconds since boot with a dot decimal, hence the
    /// invariant culture. An uptime of 3600.5 at 12:00:00 local time gives "10:59:59".
    /// </summary>
    static string GetBootTime()
    {
        DateTime now = DateTime.Now;
        double uptime = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], CultureInfo.InvariantCulture);
        DateTime bootTime = now.AddSeconds(-uptime);
        return bootTime.ToString("yyyy-MM-dd HH:mm:ss");
    }

    /// <summary>
    /// Picks the first non-loopback interface in directory-listing order, then strips colons and
    /// upper-cases, so "aa:bb:cc:dd:ee:ff" becomes "AABBCCDDEEFF". Returns "" if no such interface
    /// has an address file.
    /// </summary>
    static string GetFirstMAC()
    {
        foreach (string iface in Directory.GetDirectories("/sys/class/net"))
        {
            string name = Path.GetFileName(iface);
            if (name != "lo" && File.Exists($"/sys/class/net/{name}/address"))
            {
                return File.ReadAllText($"/sys/class/net/{name}/address").Trim().Replace(":", "").ToUpper();
            }
        }
        return "";
    }

    static string GetMotherboardSerial()
    {
        if (!File.Exists("/sys/class/dmi/id/board_serial"))
            return "";
        return File.ReadAllText("/sys/class/dmi/id/board_serial").Trim();
    }

    static string GetHostName()
    {
        return Dns.GetHostName();
    }

    /// <summary>
    /// Takes the PRETTY_NAME line and removes the key and all quotes, so PRETTY_NAME="Example
    /// Linux" yields Example Linux; returns "" when the line is absent.
    /// </summary>
    static string GetOSVersion()
    {
        return (Array.Find(File.ReadAllLines("/etc/os-release"), line => line.StartsWith("PRETTY_NAME=")) ?? "").Replace("PRETTY_NAME=", "").Replace("\"", "");
    }

    /// <summary>
    /// Takes the fifth line of /proc/cpuinfo, which in the usual x86 layout is "model name", and
    /// returns the text between its first and second colon.
    /// </summary>
    static string GetCPUInfo()
    {
        return File.ReadAllText("/proc/cpuinfo").Split('\n')[4].Split(':')[1].Trim();
    }

    /// <summary>
    /// The first meminfo line looks like "MemTotal:  16318460 kB"; the number in kB divided by 1024
    /// gives 15935 MiB.
    /// </summary>
    static string GetTotalMemory()
    {
        long memKb = long.Parse(File.ReadAllText("/proc/meminfo").Split('\n')[0].Split(':')[1].Trim().Split(' ')[0]);
        return (memKb / 1024).ToString();
    }

    static string GetSerialNumber()
    {
        if (!File.Exists("/sys/class/dmi/id/product_serial"))
            return "";
        return File.ReadAllText("/sys/class/dmi/id/product_serial").Trim();
    }

    /// <summary>
    /// Collects IPv4 addresses of interfaces that are up and not loopback, comma-joined; any
    /// failure returns "".
    /// </summary>
    static string GetIPAddresses()
    {
        try
        {
            List<string> ips = new List<string>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    foreach (UnicastIPAddressInformation addr in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            ips.Add(addr.Address.ToString());
                        }
                    }
                }
            }
            return string.Join(",", ips);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Takes the second space-separated token of each nameserver line. A line separated by a tab
    /// splits into one part and is skipped.
    /// </summary>
    static string GetDnsAddresses()
    {
        try
        {
            List<string> dns = new List<string>();
            if (File.Exists("/etc/resolv.conf"))
            {
                string[] lines = File.ReadAllLines("/etc/resolv.conf");
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("nameserver"))
                    {
                        string[] parts = trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2)
                        {
                            dns.Add(parts[1]);
                        }
                    }
                }
            }
            return string.Join(",", dns);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Lists passwd entries with uid at least 1000, uid not 65534, and a shell not ending in
    /// nologin or /false. Admin is 1 when the user is a listed member of sudo or wheel, which does
    /// not cover membership through the primary gid. Example: a user in sudo with uid 1000 becomes
    /// {"user":...,"admin":1,"id":"uid-1000"}.
    /// </summary>
    static string GetUserAccounts()
    {
        try
        {
            List<object> accounts = new List<object>();
            HashSet<string> sudoMembers = GetGroupMembers("sudo");
            sudoMembers.UnionWith(GetGroupMembers("wheel"));

            string[] lines = File.ReadAllLines("/etc/passwd");
            foreach (string line in lines)
            {
                string[] parts = line.Split(':');
                if (parts.Length >= 7)
                {
                    string user = parts[0];
                    int uid;
                    if (int.TryParse(parts[2], out uid))
                    {
                        string shell = parts[6];
                        if (uid >= 1000 && uid != 65534 && !shell.EndsWith("nologin") && !shell.EndsWith("/false"))
                        {
                            int isAdmin = sudoMembers.Contains(user) ? 1 : 0;
                            accounts.Add(new { user, admin = isAdmin, id = "uid-" + uid });
                        }
                    }
                }
            }
            return JsonSerializer.Serialize(accounts);
        }
        catch (Exception)
        {
            return "[]";
        }
    }

    /// <summary>
    /// Reads the comma-separated fourth field of the matching /etc/group line. A missing group or a
    /// read error yields an empty set.
    /// </summary>
    static HashSet<string> GetGroupMembers(string groupName)
    {
        HashSet<string> members = new HashSet<string>();
        try
        {
            string[] lines = File.ReadAllLines("/etc/group");
            foreach (string line in lines)
            {
                string[] parts = line.Split(':');
                if (parts.Length >= 4 && parts[0] == groupName)
                {
                    string[] groupMembers = parts[3].Split(',', StringSplitOptions.RemoveEmptyEntries);
                    foreach (string member in groupMembers)
                    {
                        members.Add(member);
                    }
                }
            }
        }
        catch (Exception) { }
        return members;
    }

    /// <summary>
    /// Uses the last write time of the apt history log, or of the dnf log if that is absent, as
    /// local time; returns "" when neither exists.
    /// </summary>
    static string GetLastUpdateInstalled()
    {
        try
        {
            if (File.Exists("/var/log/apt/history.log"))
            {
                DateTime installed = File.GetLastWriteTime("/var/log/apt/history.log");
                return installed.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (File.Exists("/var/log/dnf.log"))
            {
                DateTime installed = File.GetLastWriteTime("/var/log/dnf.log");
                return installed.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Checks the apt periodic success stamp first and then the dnf cache directory's write time;
    /// returns "" when neither exists.
    /// </summary>
    static string GetLastUpdateCheck()
    {
        try
        {
            if (File.Exists("/var/lib/apt/periodic/update-success-stamp"))
            {
                DateTime checkTime = File.GetLastWriteTime("/var/lib/apt/periodic/update-success-stamp");
                return checkTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (Directory.Exists("/var/cache/dnf"))
            {
                DateTime checkTime = Directory.GetLastWriteTime("/var/cache/dnf");
                return checkTime.ToString("yyyy-MM-dd HH:mm:ss");
            }
            return "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Lists DRM connectors whose status file reads "connected". The connector directory name fills
    /// both make and model, and the other fields are left blank.
    /// </summary>
    static string GetMonitors()
    {
        try
        {
            List<object> monitors = new List<object>();
            if (Directory.Exists("/sys/class/drm"))
            {
                foreach (string dir in Directory.GetDirectories("/sys/class/drm"))
                {
                    string statusFile = Path.Combine(dir, "status");
                    if (File.Exists(statusFile) && File.ReadAllText(statusFile).Trim() == "connected")
                    {
                        string name = Path.GetFileName(dir);
                        monitors.Add(new { make = name, serial = "", model = name, productCode = "", manufactureDate = "" });
                    }
                }
            }
            return JsonSerializer.Serialize(monitors);
        }
        catch (Exception)
        {
            return "[]";
        }
    }

    /// <summary>
    /// Runs lsblk in KEY="value" pair mode with sizes in bytes and keeps only TYPE=disk rows. Size
    /// is whole GiB, so 500107862016 bytes becomes 465. A rotational flag of "0" maps to "4", any
    /// other or missing value to "3", and the device name stands in for an empty serial.
    /// </summary>
    static string GetHardDrives()
    {
        try
        {
            List<object> drives = new List<object>();
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bash",
                    Arguments = "-c \"lsblk -d -n -b -P -o NAME,MODEL,SIZE,SERIAL,TYPE,ROTA\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                Dictionary<string, string> fields = ParseKeyValuePairs(line);
                if (fields.TryGetValue("TYPE", out string type) && type == "disk")
                {
                    string serial = fields.GetValueOrDefault("SERIAL", "");
                    string name = fields.GetValueOrDefault("NAME", "");
                    long sizeBytes = long.TryParse(fields.GetValueOrDefault("SIZE", "0"), out long s) ? s : 0;
                    long sizeGb = sizeBytes / 1024 / 1024 / 1024;
                    string rota = fields.GetValueOrDefault("ROTA", "1");
                    string interfaceType = rota == "0" ? "4" : "3";
                    drives.Add(new
                    {
                        model = fields.GetValueOrDefault("MODEL", ""),
                        serial = string.IsNullOrEmpty(serial) ? name : serial,
                        size = sizeGb.ToString(),
                        cache = "0",
                        interfaceType = interfaceType
                    });
                }
            }
            return JsonSerializer.Serialize(drives);
        }
        catch (Exception)
        {
            return "[]";
        }
    }

    /// <summary>
    /// Matches KEY="value" pairs, so a value cannot contain a double quote, and a repeated key
    /// keeps its last value. Example: NAME="sda" MODEL="" gives NAME=sda and MODEL empty.
    /// </summary>
    static Dictionary<string, string> ParseKeyValuePairs(string line)
    {
        Dictionary<string, string> pairs = new Dictionary<string, string>();
        MatchCollection matches = Regex.Matches(line, "(\\w+)=\"([^\"]*)\"");
        foreach (Match match in matches)
        {
            pairs[match.Groups[1].Value] = match.Groups[2].Value;
        }
        return pairs;
    }

    static string GetPrinters()
    {
        try
        {
            List<object> printers = new List<object>();
            Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bash",
                    Arguments = "-c \"lpstat -p 2>/dev/null\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            process.Start();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            // Ejemplo: "printer Foo is idle.  enabled since..."
            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Only lines starting with "printer" count, and the second token is used as the
                // name; the flags are always reported as false.
                if (parts.Length >= 2 && parts[0] == "printer")
                {
                    string name = parts[1];
                    printers.Add(new
                    {
                        model = name,
                        location = "",
                        enabled = false,
                        shared = false,
                        published = false
                    });
                }
            }
            return JsonSerializer.Serialize(printers);
        }
        catch (Exception)
        {
            return "[]";
        }
    }

    /// <summary>
    /// Snapshot from the last poll keyed by session id; CheckSessions replaces it as a whole and
    /// compares against it.
    /// </summary>
    static Dictionary<string, SessionState> previousSessions = new Dictionary<string, SessionState>();

    /// <summary>
    /// Values read from loginctl show-session; only Username and Locked take part in the change
    /// detection.
    /// </summary>
    class SessionState
    {
        public string Username;
        public bool Idle;
        public bool Locked;
    }

    /// <summary>
    /// Each pass awaits every event post before the 5 second delay, so slow posts stretch the
    /// interval.
    /// </summary>
    static void StartSessionMonitor()
    {
        Task.Run(async () =>
        {
            while (running)
            {
                await CheckSessions();
                await Task.Delay(5000);
            }
        });
    }

    /// <summary>
    /// Follows new sshd journal messages only (-n 0), and "-o cat" strips metadata so each line is
    /// the bare message. Each event is posted with a blocking Wait, so reading pauses until the
    /// post ends. running is checked only when a line arrives, and any exception ends the monitor
    /// silently.
    /// </summary>
    static void StartSshMonitor()
    {
        Task.Run(() =>
        {
            try
            {
                Process process = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "bash",
                        Arguments = "-c \"journalctl -f -n 0 -t sshd -o cat\"",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };
                process.Start();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    if (!running) break;
                    // Only publickey or password acceptances count. Each disconnect-style line
                    // sends its own event with no de-duplication, so one logout that logs several
                    // matching lines is reported several times.
                    if (line.Contains("Accepted") && (line.Contains("publickey") || line.Contains("password")))
                    {
                        string user = ExtractSshUser(line);
                        if (!string.IsNullOrEmpty(user))
                            SendPayload(new Dictionary<string, string> { { "event", "ssh connected" }, { "description", user } }).Wait();
                    }
                    else if (line.Contains("Disconnected from") || line.Contains("session closed for user") || line.Contains("Connection closed by"))
                    {
                        string user = ExtractSshUser(line);
                        if (!string.IsNullOrEmpty(user))
                            SendPayload(new Dictionary<string, string> { { "event", "ssh disconnected" }, { "description", user } }).Wait();
                    }
                }
            }
            catch (Exception) { }
        });
    }

    static string ExtractSshUser(string line)
    {
        string[] patterns = new[]
        {
            "Disconnected from user\\s+(\\S+)",
            "session closed for user\\s+(\\S+)",
            "Connection closed by authenticating user\\s+(\\S+)",
            "for\\s+(?:invalid user\\s+)?(\\S+)\\s+from",
            "user\\s+(\\S+)"
        };
        foreach (string pattern in patterns)
        {
            Match m = Regex.Match(line, pattern);
            if (m.Success)
                return m.Groups[1].Value;
        }
        return "";
    }

    /// <summary>
    /// Compares the current sessions with the previous snapshot. A new id sends logon, a Locked
    /// change on a known id sends lock or unlock, and a vanished id sends logoff. An exception
    /// skips the snapshot update, so the same events can be posted again on the next poll.
    /// </summary>
    static async Task CheckSessions()
    {
        try
        {
            Dictionary<string, SessionState> currentSessions = GetLoginSessions();

            foreach (var kvp in currentSessions)
            {
                if (!previousSessions.ContainsKey(kvp.Key))
                {
                    await SendPayload(new Dictionary<string, string> { { "event", "logon" }, { "description", kvp.Value.Username } });
                }
                else
                {
                    var prev = previousSessions[kvp.Key];
                    if (!prev.Locked && kvp.Value.Locked)
                    {
                        await SendPayload(new Dictionary<string, string> { { "event", "lock" }, { "description", kvp.Value.Username } });
                    }
                    else if (prev.Locked && !kvp.Value.Locked)
                    {
                        await SendPayload(new Dictionary<string, string> { { "event", "unlock" }, { "description", kvp.Value.Username } });
                    }
                }
            }

            foreach (var kvp in previousSessions)
            {
                if (!currentSessions.ContainsKey(kvp.Key))
                {
                    await SendPayload(new Dictionary<string, string> { { "event", "logoff" }, { "description", kvp.Value.Username } });
                }
            }

            // The snapshot is replaced only after all events are posted.
            previousSessions = currentSessions;
        }
        catch (Exception) { }
    }

    /// <summary>
    /// When list-sessions exits non-zero or anything throws, the previous snapshot object itself is
    /// returned, so CheckSessions sees no change. A session whose show output has fewer than three
    /// lines is left out and will appear as a logoff if it was present before.
    /// </summary>
    static Dictionary<string, SessionState> GetLoginSessions()
    {
        Dictionary<string, SessionState> sessions = new Dictionary<string, SessionState>();
        try
        {
            using Process listProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bash",
                    Arguments = "-c \"loginctl list-sessions --no-legend 2>/dev/null\"",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
            listProcess.Start();
            string output = listProcess.StandardOutput.ReadToEnd();
            listProcess.WaitForExit();
            if (listProcess.ExitCode != 0)
                return previousSessions;

            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    string sessionId = parts[0];
                    // Only ids made of letters, digits, underscore and hyphen are placed into the
                    // bash command line; any other id is skipped.
                    if (!Regex.IsMatch(sessionId, "^[A-Za-z0-9_-]+$"))
                        continue;
                    using Process showProcess = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = "bash",
                            Arguments = $"-c \"loginctl show-session {sessionId} -p Name -p IdleHint -p LockedHint --value 2>/dev/null\"",
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        }
                    };
                    showProcess.Start();
                    string showOutput = showProcess.StandardOutput.ReadToEnd();
                    showProcess.WaitForExit();

                    string[] showLines = showOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    // The three lines are read as Name, IdleHint and LockedHint in that order, and
                    // a hint counts as true only when it is exactly "yes".
                    if (showLines.Length >= 3)
                    {
                        sessions[sessionId] = new SessionState
                        {
                            Username = showLines[0].Trim(),
                            Idle = showLines[1].Trim() == "yes",
                            Locked = showLines[2].Trim() == "yes"
                        };
                    }
                }
            }
        }
        catch (Exception) { return previousSessions; }
        return sessions;
    }
}
