/*
 * Talks to an ONVIF recording service over HTTP by sending hand-built SOAP envelopes and reading
 * the replies with LINQ to XML. Each public method builds an optional body element and wraps it
 * with BuildSoapRequest. It posts the text through SendRequestAsync, which returns the parsed
 * XDocument, and then hands that document to a private Parse method. The Parse methods turn it
 * into model objects, with empty strings, zeros or new empty objects where elements are missing.
 * The SOAP version flag is shared state, read once when the envelope is built and again when the
 * content type is chosen. Any failure is logged and rethrown to the caller.
 */
using System.Net.Http;
using System.Xml.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using SyraTra.Core.Models.Authentication;
using SyraTra.Core.Models.Recording;
using SyraTra.Core.Authentication;
using System.Xml;

namespace SyraTra.Core.Recording
{
    using Recording = SyraTra.Core.Models.Recording.Recording;

    /// <summary>
    /// Implements IRecordingService with one endpoint, one set of credentials and one
    /// authenticator, all fixed at construction; only the SOAP version can change afterwards.
    /// </summary>
    public class OnvifRecordingService : IRecordingService
    {
        /// <summary>
        /// SOAP 1.2 envelope namespace, used unless UseSoap11(true) has been called.
        /// </summary>
        private static readonly XNamespace soap12 = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// SOAP 1.1 envelope namespace, picked by BuildSoapRequest when _useSoap11 is set.
        /// </summary>
        private static readonly XNamespace soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        /// <summary>
        /// Operation and response wrapper elements (GetRecordings, RecordingItem, JobItem, tokens)
        /// are built and searched in this namespace.
        /// </summary>
        private static readonly XNamespace trc = "http://www.onvif.org/ver10/recording/wsdl";
        /// <summary>
        /// Data elements nested inside items (Configuration, Track, Source, Priority and the like)
        /// are read and written in this namespace.
        /// </summary>
        private static readonly XNamespace tt = "http://www.onvif.org/ver10/schema";

        private readonly HttpClient _httpClient;
        private readonly ILogger<OnvifRecordingService> _logger;
        private readonly OnvifCredentials _credentials;
        private readonly string _recordingEndpoint;
        private readonly IAuthenticator _authenticator;
        /// <summary>
        /// Read separately by BuildSoapRequest and SendRequestAsync, so the envelope namespace
        /// matches the Content-Type only if the flag is not changed between those two calls.
        /// </summary>
        private bool _useSoap11 = false;

        /// <summary>
        /// Sets the SOAP version for every later request, for example true selects the 1.1 envelope
        /// namespace and "text/xml".
        /// </summary>
        public void UseSoap11(bool useSoap11)
        {
            _useSoap11 = useSoap11;
        }

        /// <summary>
        /// The logger may be null, so every log call below uses the null-conditional operator; the
        /// endpoint must be an absolute URI unless the HttpClient has a BaseAddress.
        /// </summary>
        public OnvifRecordingService(
            HttpClient httpClient,
            OnvifCredentials credentials,
            string recordingEndpoint,
            ILogger<OnvifRecordingService> logger = null,
            IAuthenticator authenticator = null)
        {
            _httpClient = httpClient;
            _credentials = credentials;
            _recordingEndpoint = recordingEndpoint;
            _logger = logger;
            // With no authenticator supplied, a WsseAuthenticator is used, so BuildSoapRequest
            // takes its security-header branch whenever that type implements IWsseAuthenticator.
            _authenticator = authenticator ?? new WsseAuthenticator();
        }

        public async Task<RecordingCapabilities> GetServiceCapabilitiesAsync()
        {
            try
            {
                // No body is passed, so BuildSoapRequest emits an empty trc:GetServiceCapabilities
                // element as the body.
                var request = BuildSoapRequest("GetServiceCapabilities");
                var response = await SendRequestAsync(request);
                return ParseRecordingCapabilities(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording service capabilities");
                throw;
            }
        }

        public async Task<List<Recording>> GetRecordingsAsync()
        {
            try
            {
                var request = BuildSoapRequest("GetRecordings");
                var response = await SendRequestAsync(request);
                // Returns an empty list, not null, when the reply has no RecordingItem elements.
                return ParseRecordings(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recordings");
                throw;
            }
        }

        public async Task<Recording> GetRecordingAsync(string recordingToken)
        {
            try
            {
                var body = new XElement(trc + "GetRecording",
                    new XElement(trc + "RecordingToken", recordingToken));

                var request = BuildSoapRequest("GetRecording", body);
                var response = await SendRequestAsync(request);
                // If no RecordingItem is found, a new empty Recording is returned instead of null,
                // so callers cannot tell "not found" from an empty item by nullness.
                return ParseRecording(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording " + recordingToken);
                throw;
            }
        }

        public async Task<string> CreateRecordingAsync(RecordingConfiguration configuration)
        {
            try
            {
                var body = new XElement(trc + "CreateRecording",
                    SerializeRecordingConfiguration(configuration));

                var request = BuildSoapRequest("CreateRecording", body);
                var response = await SendRequestAsync(request);
                // Yields the first trc:RecordingToken anywhere in the reply, or an empty string if
                // the device sends none.
                return ParseRecordingToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error creating recording");
                throw;
            }
        }

        public async Task DeleteRecordingAsync(string recordingToken)
        {
            try
            {
                var body = new XElement(trc + "DeleteRecording",
                    new XElement(trc + "RecordingToken", recordingToken));

                var request = BuildSoapRequest("DeleteRecording", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error deleting recording " + recordingToken);
                throw;
            }
        }

        public async Task SetRecordingConfigurationAsync(string recordingToken, RecordingConfiguration configuration)
        {
            try
            {
                // The token element comes before the configuration element, and the request keeps
                // that order.
                var body = new XElement(trc + "SetRecordingConfiguration",
                    new XElement(trc + "RecordingToken", recordingToken),
                    SerializeRecordingConfiguration(configuration));

                var request = BuildSoapRequest("SetRecordingConfiguration", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Error setting recording configuration for {recordingToken}");
                throw;
            }
        }

        public async Task<List<RecordingJob>> GetRecordingJobsAsync()
        {
            try
            {
                var request = BuildSoapRequest("GetRecordingJobs");
                var response = await SendRequestAsync(request);
                return ParseRecordingJobs(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording jobs");
                throw;
            }
        }

        public async Task<RecordingJob> GetRecordingJobAsync(string jobToken)
        {
            try
            {
                var body = new XElement(trc + "GetRecordingJob",
                    new XElement(trc + "JobToken", jobToken));

                var request = BuildSoapRequest("GetRecordingJob", body);
                var response = await SendRequestAsync(request);
                return ParseRecordingJob(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording job " + jobToken);
                throw;
            }
        }

        public async Task<string> CreateRecordingJobAsync(RecordingJobConfiguration jobConfiguration)
        {
            try
            {
                var body = new XElement(trc + "CreateRecordingJob",
                    SerializeRecordingJobConfiguration(jobConfiguration));

                var request = BuildSoapRequest("CreateRecordingJob", body);
                var response = await SendRequestAsync(request);
                // An empty string comes back when the reply has no trc:JobToken.
                return ParseJobToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error creating recording job");
                throw;
            }
        }

        public async Task DeleteRecordingJobAsync(string jobToken)
        {
            try
            {
                var body = new XElement(trc + "DeleteRecordingJob",
                    new XElement(trc + "JobToken", jobToken));

                var request = BuildSoapRequest("DeleteRecordingJob", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error deleting recording job " + jobToken);
                throw;
            }
        }

        public async Task SetRecordingJobConfigurationAsync(string jobToken, RecordingJobConfiguration jobConfiguration)
        {
            try
            {
                var body = new XElement(trc + "SetRecordingJobConfiguration",
                    new XElement(trc + "JobToken", jobToken),
                    SerializeRecordingJobConfiguration(jobConfiguration));

                var request = BuildSoapRequest("SetRecordingJobConfiguration", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Error setting recording job configuration for {jobToken}");
                throw;
            }
        }

        public async Task SetRecordingJobModeAsync(string jobToken, RecordingJobMode mode)
        {
            try
            {
                var body = new XElement(trc + "SetRecordingJobMode",
                    new XElement(trc + "JobToken", jobToken),
                    new XElement(trc + "Mode", mode.ToString()));

                var request = BuildSoapRequest("SetRecordingJobMode", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Error setting recording job mode for {jobToken}");
                throw;
            }
        }

        public async Task<RecordingJobState> GetRecordingJobStateAsync(string jobToken)
        {
            try
            {
                var body = new XElement(trc + "GetRecordingJobState",
                    new XElement(trc + "JobToken", jobToken));

                var request = BuildSoapRequest("GetRecordingJobState", body);
                var response = await SendRequestAsync(request);
                // The result comes from ParseRecordingJobState, which looks for a trc:State
                // element and its tt:State child.
                return ParseRecordingJobState(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Error getting recording job state for {jobToken}");
                throw;
            }
        }

        public async Task<string> ExportRecordingAsync(string recordingToken, DateTime startTime, DateTime endTime, List<string> trackTokens = null)
        {
            try
            {
                // Times are formatted from the values' own clock fields with a literal Z appended
                // and seconds precision, so fractional seconds are dropped.
                var exportElem = new XElement(trc + "ExportRecordedData",
                    new XElement(trc + "StartTime", startTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(trc + "EndTime", endTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)),
                    new XElement(trc + "RecordingToken", recordingToken));

                // A null or empty list adds no TrackToken elements; otherwise one is appended per
                // entry, in list order, after RecordingToken.
                if (trackTokens != null && trackTokens.Any())
                {
                    foreach (var trackToken in trackTokens)
                    {
                        exportElem.Add(new XElement(trc + "TrackToken", trackToken));
                    }
                }

                // The body element here is named ExportRecordedData, and because a body is passed
                // the action string only has to match it by convention.
                var request = BuildSoapRequest("ExportRecordedData", exportElem);
                var response = await SendRequestAsync(request);
                // The returned operation token is what StopExportRecordingAsync and
                // GetExportRecordingStateAsync expect later.
                return ParseOperationToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error exporting recording " + recordingToken);
                throw;
            }
        }

        public async Task StopExportRecordingAsync(string operationToken)
        {
            try
            {
                var body = new XElement(trc + "StopExportRecordedData",
                    new XElement(trc + "OperationToken", operationToken));

                var request = BuildSoapRequest("StopExportRecordedData", body);
                await SendRequestAsync(request);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error stopping export operation " + operationToken);
                throw;
            }
        }

        public async Task<string> GetExportRecordingStateAsync(string operationToken)
        {
            try
            {
                var body = new XElement(trc + "GetExportRecordedDataState",
                    new XElement(trc + "OperationToken", operationToken));

                var request = BuildSoapRequest("GetExportRecordedDataState", body);
                var response = await SendRequestAsync(request);
                // Returns the Progress text as a string, or "Unknown" when the reply has no
                // Progress element.
                return ParseExportState(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, $"Error getting export state for {operationToken}");
                throw;
            }
        }

        /// <summary>
        /// Builds Envelope, then Header, then Body, declaring the soap, trc and tt prefixes on the
        /// root so child elements serialize with those prefixes. When body is null, the action name
        /// alone becomes an empty trc element; when body is given, action is not used in the
        /// envelope. ToString returns the XML without an XML declaration.
        /// </summary>
        private string BuildSoapRequest(string action, XElement body = null)
        {
            // The namespace is chosen here per call, so a later UseSoap11 change affects only
            // envelopes built after it.
            var soapNs = _useSoap11 ? soap11 : soap12;
            var envelope = new XElement(soapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", soapNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "trc", trc.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tt", tt.NamespaceName));

            if (_authenticator is IWsseAuthenticator wsseAuthenticator)
            {
                // The authenticator returns the security header as raw XML text, which is inserted
                // between the Header tags before parsing.
                string wsseHeaderXml = wsseAuthenticator.GenerateWsseSecurityHeader(_credentials);
                // The soap prefix is declared on this wrapper so the parsed fragment is well
                // formed; if the returned text is not valid XML, XElement.Parse throws
                // XmlException and the calling public method logs and rethrows it.
                XElement headerElem = XElement.Parse(
                    $"<soap:Header xmlns:soap='{soapNs.NamespaceName}'>{wsseHeaderXml}</soap:Header>");
                envelope.Add(headerElem);
            }
            else
            {
                // Without a WSSE-capable authenticator, an empty Header element is still added so
                // every envelope has the same shape.
                envelope.Add(new XElement(soapNs + "Header"));
            }

            var bodyElem = new XElement(soapNs + "Body");
            if (body != null)
                bodyElem.Add(body);
            else
                bodyElem.Add(new XElement(trc + action));
            envelope.Add(bodyElem);
            return envelope.ToString();
        }

        private async Task<XDocument> SendRequestAsync(string requestXml)
        {
            try
            {
                // SOAP 1.1 uses "text/xml" and SOAP 1.2 uses "application/soap+xml", matching the
                // envelope namespace chosen in BuildSoapRequest.
                var contentType = _useSoap11 ? "text/xml" : "application/soap+xml";
                var request = new HttpRequestMessage(HttpMethod.Post, _recordingEndpoint)
                {
                    Content = new StringContent(requestXml, Encoding.UTF8, contentType)
                };
                // The authenticator is asked for an HTTP Authorization header on every request, in
                // addition to any WSSE header already in the envelope; a null result leaves the
                // request without one.
                var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
                if (authHeader != null)
                {
                    request.Headers.Authorization = authHeader;
                }
                var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that failed replies, such as SOAP
                // faults, can be logged with their content.
                var responseContent = await response.Content.ReadAsStringAsync();

                // The full response, which may include credentials-related fault text, is written
                // at debug level on every call.
                _logger?.LogDebug($"Recording service response (SOAP {(_useSoap11 ? "1.1" : "1.2")}): {responseContent}");

                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogError($"Recording service request failed: {response.StatusCode} - {responseContent}");
                    // Any non-2xx status becomes a plain Exception carrying only the status code;
                    // the response body goes to the log, not into the exception.
                    throw new Exception($"Recording service request failed: {response.StatusCode}");
                }

                // An empty or malformed body makes XDocument.Parse throw XmlException, which is
                // logged here and again by the caller.
                return XDocument.Parse(responseContent);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error sending recording service request");
                throw;
            }
        }

        /// <summary>
        /// Reads all values as attributes of the first trc:Capabilities element at any depth, and
        /// returns a default object when there is none.
        /// </summary>
        private RecordingCapabilities ParseRecordingCapabilities(XDocument response)
        {
            var capabilitiesElem = response.Descendants(trc + "Capabilities").FirstOrDefault();
            if (capabilitiesElem == null)
                return new RecordingCapabilities();

            return new RecordingCapabilities
            {
                DynamicRecordings = bool.Parse(capabilitiesElem.Attribute("DynamicRecordings")?.Value ?? "false"),
                DynamicTracks = bool.Parse(capabilitiesElem.Attribute("DynamicTracks")?.Value ?? "false"),
                Encoding = capabilitiesElem.Attribute("Encoding")?.Value ?? string.Empty,
                MaxRecordings = int.Parse(capabilitiesElem.Attribute("MaxRecordings")?.Value ?? "0"),
                MaxTotalRate = (int)float.Parse(capabilitiesElem.Attribute("MaxTotalRate")?.Value ?? "0", CultureInfo.InvariantCulture),
                MaxRate = (int)float.Parse(capabilitiesElem.Attribute("MaxRate")?.Value ?? "0", CultureInfo.InvariantCulture)
            };
        }

        private List<Recording> ParseRecordings(XDocument response)
        {
            var recordings = new List<Recording>();
            // Descendants matches RecordingItem at any depth, so nested items would also be
            // included.
            var recordingElements = response.Descendants(trc + "RecordingItem");

            foreach (var elem in recordingElements)
            {
                recordings.Add(ParseRecordingElement(elem));
            }

            return recordings;
        }

        private Recording ParseRecording(XDocument response)
        {
            var recordingElem = response.Descendants(trc + "RecordingItem").FirstOrDefault();
            if (recordingElem == null)
                return new Recording();

            return ParseRecordingElement(recordingElem);
        }

        /// <summary>
        /// Shared by the list and single-recording parsers, so both produce the same mapping for an
        /// item.
        /// </summary>
        private Recording ParseRecordingElement(XElement elem)
        {
            var recording = new Recording
            {
                RecordingToken = elem.Attribute("token")?.Value ??
                                elem.Element(tt + "RecordingToken")?.Value ?? string.Empty
            };

            var configElem = elem.Element(tt + "Configuration");
            if (configElem != null)
            {
                recording.Configuration = ParseRecordingConfiguration(configElem);
            }

            // Collects Track children of every tt:Tracks element; the Recording must create its
            // Tracks list itself, or Add would throw NullReferenceException.
            foreach (var trackElem in elem.Elements(tt + "Tracks").Elements(tt + "Track"))
            {
                recording.Tracks.Add(ParseTrack(trackElem));
            }

            return recording;
        }

        /// <summary>
        /// Every string field falls back to an empty string, so the configuration never carries
        /// null text for elements that are absent.
        /// </summary>
        private RecordingConfiguration ParseRecordingConfiguration(XElement config)
        {
            var recordingConfig = new RecordingConfiguration
            {
                Content = config.Element(tt + "Content")?.Value ?? string.Empty
            };

            var sourceElem = config.Element(tt + "Source");
            if (sourceElem != null)
            {
                // Source stays unset when the reply has no tt:Source element, so callers must
                // handle a missing source.
                recordingConfig.Source = new RecordingSource
                {
                    SourceId = sourceElem.Element(tt + "SourceId")?.Value ?? string.Empty,
                    Name = sourceElem.Element(tt + "Name")?.Value ?? string.Empty,
                    Location = sourceElem.Element(tt + "Location")?.Value ?? string.Empty,
                    Description = sourceElem.Element(tt + "Description")?.Value ?? string.Empty,
                    Address = sourceElem.Element(tt + "Address")?.Value ?? string.Empty
                };
            }

            var retentionElem = config.Element(tt + "MaximumRetentionTime");
            if (retentionElem != null && !string.IsNullOrEmpty(retentionElem.Value))
            {
                // The value is an xs:duration, for example "PT1H30M" gives 1 hour 30 minutes and
                // "P7D" gives 7 days; text that is not a duration throws FormatException.
                recordingConfig.MaximumRetentionTime = XmlConvert.ToTimeSpan(retentionElem.Value);
            }

            return recordingConfig;
        }

        private Track ParseTrack(XElement trackElem)
        {
            var track = new Track
            {
                TrackToken = trackElem.Element(tt + "TrackToken")?.Value ?? string.Empty,
                Description = trackElem.Element(tt + "Configuration")?.Element(tt + "Description")?.Value ?? string.Empty
            };

            var trackTypeStr = trackElem.Element(tt + "Configuration")?.Element(tt + "TrackType")?.Value;
            if (!string.IsNullOrEmpty(trackTypeStr))
            {
                // Enum.TryParse is case-sensitive here, and on failure its out value is the enum
                // default, which is then assigned anyway.
                Enum.TryParse(trackTypeStr, out TrackType trackType);
                track.TrackType = trackType;
            }

            var dataFromStr = trackElem.Element(tt + "DataFrom")?.Value;
            if (!string.IsNullOrEmpty(dataFromStr))
            {
                // DateTime.Parse uses the current culture; an ISO value ending in Z is converted
                // to local time with Kind Local.
                track.DataFrom = DateTime.Parse(dataFromStr);
            }

            var dataToStr = trackElem.Element(tt + "DataTo")?.Value;
            if (!string.IsNullOrEmpty(dataToStr))
            {
                track.DataTo = DateTime.Parse(dataToStr);
            }

            return track;
        }

        /// <summary>
        /// Returns an empty list when no JobItem elements exist anywhere in the reply.
        /// </summary>
        private List<RecordingJob> ParseRecordingJobs(XDocument response)
        {
            var jobs = new List<RecordingJob>();
            var jobElements = response.Descendants(trc + "JobItem");

            foreach (var elem in jobElements)
            {
                jobs.Add(ParseRecordingJobElement(elem));
            }

            return jobs;
        }

        /// <summary>
        /// As with ParseRecording, a missing JobItem yields a new empty job rather than null.
        /// </summary>
        private RecordingJob ParseRecordingJob(XDocument response)
        {
            var jobElem = response.Descendants(trc + "JobItem").FirstOrDefault();
            if (jobElem == null)
                return new RecordingJob();

            return ParseRecordingJobElement(jobElem);
        }

        private RecordingJob ParseRecordingJobElement(XElement elem)
        {
            var job = new RecordingJob
            {
                JobToken = elem.Attribute("token")?.Value ??
                          elem.Element(tt + "JobToken")?.Value ?? string.Empty
            };

            var configElem = elem.Element(tt + "JobConfiguration");
            if (configElem != null)
            {
                job.JobConfiguration = ParseRecordingJobConfiguration(configElem);
            }

            return job;
        }

        private RecordingJobConfiguration ParseRecordingJobConfiguration(XElement config)
        {
            var jobConfig = new RecordingJobConfiguration
            {
                RecordingToken = config.Element(tt + "RecordingToken")?.Value ?? string.Empty,
                Priority = int.Parse(config.Element(tt + "Priority")?.Value ?? "0")
            };

            var modeStr = config.Element(tt + "Mode")?.Value;
            if (!string.IsNullOrEmpty(modeStr))
            {
                // An unknown mode string leaves Mode at the enum default, because the out value is
                // assigned whether or not parsing succeeds.
                Enum.TryParse(modeStr, out RecordingJobMode mode);
                jobConfig.Mode = mode;
            }

            return jobConfig;
        }

        private RecordingJobState ParseRecordingJobState(XDocument response)
        {
            // Finds the outer trc:State and then reads its tt:State child, so a reply that has
            // only the outer element gives an empty State string.
            var stateElem = response.Descendants(trc + "State").FirstOrDefault();
            if (stateElem == null)
                return new RecordingJobState();

            return new RecordingJobState
            {
                State = stateElem.Element(tt + "State")?.Value ?? string.Empty
            };
        }

        /// <summary>
        /// These token parsers take the first matching element anywhere in the reply and return an
        /// empty string, never null, when it is absent.
        /// </summary>
        private string ParseRecordingToken(XDocument response)
        {
            var tokenElem = response.Descendants(trc + "RecordingToken").FirstOrDefault();
            return tokenElem?.Value ?? string.Empty;
        }

        private string ParseJobToken(XDocument response)
        {
            var tokenElem = response.Descendants(trc + "JobToken").FirstOrDefault();
            return tokenElem?.Value ?? string.Empty;
        }

        private string ParseOperationToken(XDocument response)
        {
            var tokenElem = response.Descendants(trc + "OperationToken").FirstOrDefault();
            return tokenElem?.Value ?? string.Empty;
        }

        private string ParseExportState(XDocument response)
        {
            // The Progress text is returned unparsed, so a value like "0.5" stays a string for the
            // caller.
            var stateElem = response.Descendants(trc + "Progress").FirstOrDefault();
            return stateElem?.Value ?? "Unknown";
        }

        /// <summary>
        /// Writes Source, then Content, then MaximumRetentionTime, under a
        /// trc:RecordingConfiguration wrapper; null string properties become empty elements.
        /// </summary>
        private XElement SerializeRecordingConfiguration(RecordingConfiguration config)
        {
            var configElem = new XElement(trc + "RecordingConfiguration");

            // A null Source is left out entirely rather than written as an empty element.
            if (config.Source != null)
            {
                configElem.Add(new XElement(tt + "Source",
                    new XElement(tt + "SourceId", config.Source.SourceId),
                    new XElement(tt + "Name", config.Source.Name),
                    new XElement(tt + "Location", config.Source.Location),
                    new XElement(tt + "Description", config.Source.Description),
                    new XElement(tt + "Address", config.Source.Address)));
            }

            configElem.Add(new XElement(tt + "Content", config.Content));

            if (config.MaximumRetentionTime.HasValue)
            {
                // XmlConvert writes the TimeSpan as an xs:duration, for example 90 minutes becomes
                // "PT1H30M", which ParseRecordingConfiguration can read back.
                configElem.Add(new XElement(tt + "MaximumRetentionTime",
                    XmlConvert.ToString(config.MaximumRetentionTime.Value)));
            }

            return configElem;
        }

        /// <summary>
        /// Always writes all three elements in the order RecordingToken, Mode, Priority; Mode is
        /// the enum name, and Priority is converted to text by XElement using invariant formatting.
        /// </summary>
        private XElement SerializeRecordingJobConfiguration(RecordingJobConfiguration config)
        {
            return new XElement(trc + "JobConfiguration",
                new XElement(tt + "RecordingToken", config.RecordingToken),
                new XElement(tt + "Mode", config.Mode.ToString()),
                new XElement(tt + "Priority", config.Priority));
        }
    }
}
