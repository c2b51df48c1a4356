/*
 * Manages SysV-style init services on Linux by writing a script into /etc/init.d, registering it
 * with update-rc.d and driving it through the service command, with every shell call made through
 * RunBashCommand. Install builds the script from an embedded template with CreateServiceScript,
 * and TryGetService reverses that by parsing NAME, NAME_CC and BINARY_PATH back out of an
 * installed script. The shared state is the script file named by the lower-cased service name:
 * IsInstalled, TryGetService and TryUninstall all key off it.
 */
using System;
using System.IO;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Ozeki
{
    public class OzLinuxServiceManager : IOzServiceProvider
    {
        private static OzLinuxServiceManager _instance;
        private static readonly object _sync = new object();

        #region Service API

        public bool TryStart(OzWindowsService service)
        {
            // Init script names are lower case, so the name is lowered before it reaches service;
            // true is returned whatever the command prints, since its output is not inspected.
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            RunBashCommand($"service {QuoteArgument(serviceNameLower)} start");
            return true;
        }

        public bool TryStop(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            RunBashCommand($"service {QuoteArgument(serviceNameLower)} stop");
            return true;
        }

        public bool TryRestart(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            RunBashCommand($"service {QuoteArgument(serviceNameLower)} restart");
            return true;
        }

        /// <summary>
        /// Uninstalling first means the script and its runlevel links are rebuilt from the current
        /// template and binary path.
        /// </summary>
        public bool TryInstallOrUpdateService(OzWindowsService service)
        {
            if (IsInstalled(service))
            {
                TryUninstall(service);
            }
            return TryInstall(service);
        }

        public bool TryInstall(OzWindowsService service)
        {
            try
            {
                // A fresh install ends stopped because TryStop follows Install; any exception,
                // such as a missing template resource or an unwritable /etc/init.d, becomes false.
                Install(service);
                TryStop(service);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Install(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            var content = CreateServiceScript(service);
            if (content == null)
                throw new InvalidOperationException("Resource service_template not found.");
            var servicePath = Path.Combine("/etc", "init.d", serviceNameLower);
            WriteTextOnLinux(servicePath, content);
            // The script has to be executable before update-rc.d defaults creates its runlevel
            // start and stop links.
            RunBashCommand($"chmod +x {QuoteArgument(servicePath)}");
            RunBashCommand($"update-rc.d {QuoteArgument(serviceNameLower)} defaults");
            DaemonReload();
        }
        
        public static string CreateServiceScript (OzWindowsService service)
        {
            byte[] serviceData;

            // A missing template resource yields null, which Install turns into an exception.
            var found=OzResourceManagerSimple.TryGetResource("service_template",out serviceData);

            if (!found)
            {
                return null;
            }
            
            var serviceScript = Encoding.UTF8.GetString(serviceData);
            // For a service MyApp with path /opt/myapp/run, the three placeholders become MyApp,
            // myapp and /opt/myapp/run.
            serviceScript = Regex.Replace(serviceScript, "\\[service-name-camelcase\\]", service.ServiceName);
            serviceScript = Regex.Replace(serviceScript, "\\[service-name-lower\\]", service.ServiceName.ToLowerInvariant());
            serviceScript = Regex.Replace(serviceScript, "\\[service-path\\]", service.BinaryPath);

            return serviceScript;
        }
        
        public static void WriteTextOnLinux(string path, string content)
        {
            using (var sw = new StreamWriter(path))
            {
                sw.NewLine = "/n";
                sw.AutoFlush = false;
                sw.Write(content);
                sw.Flush();
            }
        }
        public bool TryGetService(string serviceName, out OzWindowsService service)
        {
            // The out object is always a fresh instance, even when false is returned, so callers
            // must check the result.
            service = new OzWindowsService();
            var serviceScriptPath = Path.Combine("/etc", "init.d", serviceName.ToLowerInvariant());

            if (!File.Exists(serviceScriptPath))
            {
                return false;
            }

            string serviceNameLower, serviceNameCamelCase, binaryPath;

            if (!tryGetServiceInfo(serviceScriptPath, out serviceNameLower, out serviceNameCamelCase, out binaryPath))
            {
                return false;
            }
            
            service.DisplayName = serviceNameCamelCase;
            // Both names take the NAME_CC value; the lower-case NAME value is read but not stored.
            service.ServiceName = serviceNameCamelCase;
            service.BinaryPath = binaryPath;
            
            return true;
        }

        private bool tryGetServiceInfo(string serviceScriptPath, out string serviceNameLower, out string serviceName, out string binaryPath)
        {
            serviceNameLower = string.Empty;
            serviceName = string.Empty;
            binaryPath = string.Empty;
            
            if (!File.Exists(serviceScriptPath))
            {
                return false;
            }
            var serviceScript = File.ReadAllText(serviceScriptPath, Encoding.UTF8);
            
            // Each regex takes the first match, and the character class stops at the first
            // non-alphanumeric character, so NAME=myapp yields myapp and an empty value still
            // counts as found.
            var lowerServiceNameRegex = new Regex("NAME=([a-zA-Z0-9]*)");
            var lowerServiceNameMatch =  lowerServiceNameRegex.Match(serviceScript);
            if (!lowerServiceNameMatch.Success)
            {
                return false;
            }
            serviceNameLower = lowerServiceNameMatch.Groups[1].Value;
            
            var serviceNameRegex = new Regex("NAME_CC=([a-zA-Z0-9]*)");
            var serviceNameMatch =  serviceNameRegex.Match(serviceScript);
            if (!serviceNameMatch.Success)
            {
                return false;
            }
            serviceName = serviceNameMatch.Groups[1].Value;
            
            // Captures from the opening single quote up to the closing quote or end of line:
            // BINARY_PATH='/opt/myapp/run' gives /opt/myapp/run.
            var binaryPathRegex = new Regex("BINARY_PATH='([^'\n]*)");
            var binaryPathMatch =  binaryPathRegex.Match(serviceScript);
            if (!binaryPathMatch.Success)
            {
                return false;
            }
            binaryPath = binaryPathMatch.Groups[1].Value;

            return true;
        }

        #endregion
        
        #region Query API

        /// <summary>
        /// The caller's object is filled in place, so service must be non-null; on failure it is
        /// left unchanged.
        /// </summary>
        public bool TryQueryConfig(string serviceName, OzWindowsService service)
        {
            OzWindowsService serv;
            if (!this.TryGetService(serviceName, out serv))
            {
                return false;
            }
            var status = this.GetServiceStatus(serv);

            service.ServiceName = serv.ServiceName;
            service.DisplayName = serv.DisplayName;
            service.BinaryPath = serv.BinaryPath;
            service.Status = status;
            
            return true;
        }

        public ServiceControllerStatus GetServiceStatus(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();

            // service --status-all prints lines like " [ + ]  myapp", where the bracket and
            // padding take eight characters, so the anchored pattern keeps only the line whose
            // remainder is exactly this name and not a longer name containing it.
            var pattern = QuoteArgument($"^.{{8,8}}{serviceNameLower}$");
            var result = RunBashCommand($"service --status-all | grep -E {pattern}");

            
            // Only "[ + ]" counts as running; "[ - ]", any other marker and an empty result for an
            // unlisted service all give Stopped.
            if (result.Contains("[ + ]"))
            {
                return ServiceControllerStatus.Running;
            }
            else if (result.Contains("[ - ]"))
            {
                return ServiceControllerStatus.Stopped;
            }
            
            return ServiceControllerStatus.Stopped;
        }

        #endregion
        
        public bool IsInstalled(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            return File.Exists(Path.Combine("/etc", "init.d", serviceNameLower));
        }

        
       

        public bool TryUninstall(OzWindowsService service)
        {
            var serviceNameLower = service.ServiceName.ToLowerInvariant();
            
            // Order: reload, stop, remove the runlevel links with -f (needed while the script
            // still exists), reload again, then delete the script; true is returned without
            // checking any command output.
            DaemonReload();
            
            RunBashCommand($"service {QuoteArgument(serviceNameLower)} stop");
            
            RunBashCommand($"update-rc.d -f {QuoteArgument(serviceNameLower)} remove");
            
            DaemonReload();
            
            var initPath = Path.Combine("/etc", "init.d", serviceNameLower);
            
            if (File.Exists(initPath))
            {
                File.Delete(initPath);
            }

            return true;
        }
        
        public void DaemonReload()
        {
            RunBashCommand("systemctl daemon-reload");
        }
        
        public static string RunBashCommand(string cmd)
        {
            // Only double quotes are escaped, which keeps cmd as one argument inside the quoted -c
            // string: service 'myapp' start becomes -c "service 'myapp' start".
            var escapedArgs = cmd.Replace("\"", "\\\"");

           return OzProcessSimple.OzExecuteAndLog ("/bin/bash", $"-c \"{escapedArgs}\"");
        }

        private static string QuoteArgument(string value)
        {
            // Single quotes make bash take the value literally; each embedded quote closes the
            // quoting, is escaped and reopened, so a'b becomes 'a'\''b'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }
        
        public static OzLinuxServiceManager Instance
        {
            get
            {
                // The unlocked test skips locking once the instance exists; the second test stops
                // two threads that both saw null from each creating one.
                if (_instance == null )
                {
                    lock(_sync)
                    {
                        if (_instance == null )
                        {
                            _instance = new OzLinuxServiceManager();
                        }
                    }
                }
                return _instance;
            }
        

        }
        
    }
}
