// Stand-in for the servers the library talks to, which cannot be had here: the config file server
// and the device-registration / real-time report service. One HttpListener on 127.0.0.1, on the
// port its caller gives:
//   GET  /<file>                  a file of the served folder, with Last-Modified; 304 when
//                                 If-Modified-Since is at or after it
//   POST .../auth/registerDevice  recomputes the proof of work; 200 and keeps the key when the
//                                 SHA-512 hash starts with 18 zero bits, else 401
//   POST .../report               200 and keeps the events when identity.anonUserId and APIKey
//                                 match a kept registration, else 401
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Evritra.Servers
{
    public sealed class MetricsServer : IDisposable
    {
        private readonly int _port;
        private readonly string _servedFolder;
        private readonly string _salt;
        private readonly Dictionary<Guid, string> _registrations = new Dictionary<Guid, string>();
        private readonly List<ReportedEvent> _events = new List<ReportedEvent>();
        private HttpListener _listener;
        private Thread _thread;

        /// <param name="port">the loopback port to listen on</param>
        /// <param name="servedFolder">the folder whose files GET serves</param>
        /// <param name="salt">the salt the clients put in front of their proof of work</param>
        public MetricsServer(int port, string servedFolder, string salt)
        {
            _port = port;
            _servedFolder = servedFolder;
            _salt = salt;
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + _port + "/"; }
        }

        /// <summary>
        /// The events of every accepted report, oldest first.
        /// </summary>
        public List<ReportedEvent> Events
        {
            get { lock (_events) { return _events.ToList(); } }
        }

        public int RegistrationCount
        {
            get { lock (_registrations) { return _registrations.Count; } }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            HttpListener listener = _listener;
            _thread = new Thread(() => Serve(listener)) { IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// Stops listening; the registrations and events are kept for a later Start.
        /// </summary>
        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Close();
                _thread.Join();
                _listener = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET")
            {
                ServeFile(context, path.TrimStart('/'));
                return;
            }
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (path.EndsWith("/auth/registerDevice", StringComparison.Ordinal))
            {
                context.Response.StatusCode = Register(Read<RegistrationRequest>(body)) ? 200 : 401;
            }
            else if (path.EndsWith("/report", StringComparison.Ordinal))
            {
                context.Response.StatusCode = Report(Read<ReportRequest>(body)) ? 200 : 401;
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private void ServeFile(HttpListenerContext context, string name)
        {
            string file = Path.Combine(_servedFolder, name);
            if (name.Length == 0 || name.Contains("..") || !File.Exists(file))
            {
                context.Response.StatusCode = 404;
                return;
            }
            // HTTP dates have whole seconds.
            DateTime modified = File.GetLastWriteTimeUtc(file);
            modified = modified.AddTicks(-(modified.Ticks % TimeSpan.TicksPerSecond));
            context.Response.AddHeader("Last-Modified", modified.ToString("R", CultureInfo.InvariantCulture));
            DateTime since;
            string header = context.Request.Headers["If-Modified-Since"];
            if (header != null && DateTime.TryParseExact(header, "R", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out since)
                && since >= modified)
            {
                context.Response.StatusCode = 304;
                return;
            }
            byte[] content = File.ReadAllBytes(file);
            context.Response.ContentType = "application/xml";
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
        }

        private bool Register(RegistrationRequest request)
        {
            if (request == null || request.Identity == null || request.Registration == null || request.Registration.Nonce == null)
            {
                return false;
            }
            string value = _salt + request.Registration.Timestamp + request.Identity.AnonymousUserId
                + request.Identity.AnonymousDeviceId + request.Identity.ClientAgentId;
            byte[] nonce = Enumerable.Range(0, request.Registration.Nonce.Length / 2)
                .Select(i => Convert.ToByte(request.Registration.Nonce.Substring(2 * i, 2), 16)).ToArray();
            byte[] hash;
            using (var sha = SHA512.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value).Concat(nonce).ToArray());
            }
            if (hash[0] != 0 || hash[1] != 0 || (hash[2] & 0xc0) != 0)
            {
                return false;
            }
            lock (_registrations)
            {
                _registrations[request.Identity.AnonymousUserId] = string.Concat(hash.Select(b => b.ToString("x2")));
            }
            return true;
        }

        private bool Report(ReportRequest request)
        {
            string key;
            lock (_registrations)
            {
                if (request == null || request.Identity == null || !_registrations.TryGetValue(request.Identity.AnonymousUserId, out key)
                    || key != request.Identity.ApiKey)
                {
                    return false;
                }
            }
            lock (_events)
            {
                _events.AddRange(request.Events ?? new ReportedEvent[0]);
            }
            return true;
        }

        private static T Read<T>(string json) where T : class
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                return (T)serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
            }
            catch (SerializationException)
            {
                return null;
            }
        }
    }

    [DataContract]
    public sealed class ClientIdentity
    {
        [DataMember(Name = "anonUserId")]
        public Guid AnonymousUserId { get; set; }

        [DataMember(Name = "anonDeviceId")]
        public string AnonymousDeviceId { get; set; }

        [DataMember(Name = "clientAgentId")]
        public Guid ClientAgentId { get; set; }

        [DataMember(Name = "APIKey")]
        public string ApiKey { get; set; }
    }

    [DataContract]
    public sealed class RegistrationDetails
    {
        [DataMember(Name = "timeStamp")]
        public string Timestamp { get; set; }

        [DataMember(Name = "cnonce")]
        public string Nonce { get; set; }
    }

    [DataContract]
    public sealed class RegistrationRequest
    {
        [DataMember(Name = "registration")]
        public RegistrationDetails Registration { get; set; }

        [DataMember(Name = "identity")]
        public ClientIdentity Identity { get; set; }
    }

    [DataContract]
    public sealed class ReportedEvent
    {
        [DataMember(Name = "e_name")]
        public string Name { get; set; }

        [DataMember(Name = "e_cat")]
        public string Category { get; set; }

        [DataMember(Name = "e_time")]
        public string Time { get; set; }

        [DataMember(Name = "e_data")]
        public Dictionary<string, string> Data { get; set; }
    }

    [DataContract]
    public sealed class ReportRequest
    {
        [DataMember(Name = "identity")]
        public ClientIdentity Identity { get; set; }

        [DataMember(Name = "events")]
        public ReportedEvent[] Events { get; set; }
    }
}
