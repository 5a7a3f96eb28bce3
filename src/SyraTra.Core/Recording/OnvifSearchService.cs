/*
 * Wraps the ONVIF search operations in SOAP calls over HTTP. Each public method builds a request
 * element, wraps it in a SOAP envelope with BuildSoapRequest, posts it with SendRequestAsync, and
 * reads the needed parts out of the returned XDocument with a Parse helper. A search follows the
 * protocol order: a Find call returns a search token, the matching Get…SearchResults call pages
 * through results with that token, and EndSearchAsync releases it. The SOAP version flag is shared
 * state: it sets both the envelope namespace and the HTTP content type, and it is read afresh on
 * every request.
 */
using SyraTra.Core.Authentication;
using SyraTra.Core.Models.Authentication;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using SyraTra.Core.Models.Recording;

namespace SyraTra.Core.Recording
{
    /// <summary>
    /// Implementation of the ONVIF Search Service
    /// </summary>
    public class OnvifSearchService : ISearchService
    {
        // SOAP Namespaces
        private static readonly XNamespace soap12 = "http://www.w3.org/2003/05/soap-envelope";
        /// <summary>
        /// Both envelope namespaces are kept, and one is picked per request. tse qualifies the
        /// search service's request and response elements, and tt qualifies the schema types nested
        /// inside them. The parsers match on these exact URIs, so an element in any other namespace
        /// is simply not found.
        /// </summary>
        private static readonly XNamespace soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace tse = "http://www.onvif.org/ver10/search/wsdl";
        private static readonly XNamespace tt = "http://www.onvif.org/ver10/schema";

        private readonly HttpClient _httpClient;
        private readonly ILogger<OnvifSearchService> _logger;
        private readonly OnvifCredentials _credentials;
        private readonly string _searchEndpoint;
        private readonly IAuthenticator _authenticator;
        /// <summary>
        /// False by default, so requests use a SOAP 1.2 envelope with application/soap+xml until
        /// UseSoap11(true) is called.
        /// </summary>
        private bool _useSoap11 = false;

        /// <summary>
        /// Logger and authenticator are optional. Every log call goes through ?. so a null logger
        /// disables logging, and a null authenticator is replaced with a new WsseAuthenticator. The
        /// same credentials are passed to the authenticator on every request.
        /// </summary>
        public OnvifSearchService(HttpClient httpClient, OnvifCredentials credentials, string searchEndpoint, ILogger<OnvifSearchService> logger = null, IAuthenticator authenticator = null)
        {
            _httpClient = httpClient;
            _credentials = credentials;
            _searchEndpoint = searchEndpoint;
            _logger = logger;
            _authenticator = authenticator ?? new WsseAuthenticator();
        }

        /// <summary>
        /// Find recordings matching the specified criteria
        /// </summary>
        public async Task<string> FindRecordingsAsync(SearchScope scope, int maxMatches = 100, TimeSpan? keepAliveTime = null)
        {
            // The request holds Scope and MaxMatches, plus KeepAliveTime when given. The return
            // value is the device's search token, or an empty string when the response has no
            // SearchToken element. Callers pass that token on to GetRecordingSearchResultsAsync
            // and finally to EndSearchAsync.
            try
            {
                // Build the FindRecordings request
                XElement findRecordings = new XElement(tse + "FindRecordings",
                    SerializeSearchScope(scope),
                    new XElement(tse + "MaxMatches", maxMatches)
                );

                if (keepAliveTime.HasValue)
                {
                    // XmlConvert.ToString writes an xs:duration, for example
                    // TimeSpan.FromSeconds(30) becomes "PT30S". When the value is null the element
                    // is left out entirely.
                    findRecordings.Add(new XElement(tse + "KeepAliveTime", XmlConvert.ToString(keepAliveTime.Value)));
                }

                string soapRequest = BuildSoapRequest("FindRecordings", findRecordings);
                // Only the body element is logged here, not the envelope, so the header built in
                // BuildSoapRequest does not reach this debug line.
                _logger?.LogDebug("FindRecordings request: {Request}", findRecordings.ToString());

                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search token
                return ParseSearchToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error finding recordings");
                // A bare throw keeps the original stack trace. A failure inside SendRequestAsync
                // is therefore logged twice: once there and once here.
                throw;
            }
        }

        /// <summary>
        /// Get search results for a recording search
        /// </summary>
        public async Task<List<FindRecordingResult>> GetRecordingSearchResultsAsync(string searchToken, int minResults = 1, int maxResults = 100, TimeSpan? waitTime = null)
        {
            // minResults and maxResults are sent as given, with no range check. With the defaults
            // (1, 100) the request asks for at least one and at most one hundred recordings.
            try
            {
                // Build the GetRecordingSearchResults request
                XElement getResults = new XElement(tse + "GetRecordingSearchResults",
                    new XElement(tse + "SearchToken", searchToken),
                    new XElement(tse + "MinResults", minResults),
                    new XElement(tse + "MaxResults", maxResults)
                );

                if (waitTime.HasValue)
                {
                    // Same xs:duration form as KeepAliveTime; omitted when null.
                    getResults.Add(new XElement(tse + "WaitTime", XmlConvert.ToString(waitTime.Value)));
                }

                string soapRequest = BuildSoapRequest("GetRecordingSearchResults", getResults);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search results
                return ParseRecordingSearchResults(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording search results for token " + searchToken);
                throw;
            }
        }

        /// <summary>
        /// Find events matching the specified filter criteria
        /// </summary>
        public async Task<string> FindEventsAsync(
            DateTime startPoint,
            DateTime? endPoint,
            SearchScope scope,
            EventFilter? searchFilter = null,
            bool includeStartState = false,
            int maxMatches = 100,
            TimeSpan? keepAliveTime = null)
        {
            // Child elements appear in the order the Add calls run: StartPoint, optional EndPoint,
            // Scope, optional SearchFilter, IncludeStartState, MaxMatches, optional KeepAliveTime.
            // Reordering these calls changes the element order on the wire.
            try
            {
                // Build the FindEvents request
                XElement findEvents = new XElement(tse + "FindEvents",
                    new XElement(tse + "StartPoint", startPoint.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                );

                // Time points are written with invariant culture in the yyyy-MM-ddTHH:mm:ssZ
                // pattern; without an end point the request carries no EndPoint element.
                if (endPoint.HasValue)
                {
                    findEvents.Add(new XElement(tse + "EndPoint", endPoint.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
                }

                findEvents.Add(SerializeSearchScope(scope));

                // A null filter means no SearchFilter element at all, rather than an empty one.
                if (searchFilter != null)
                {
                    findEvents.Add(SerializeEventFilter(searchFilter));
                }

                // bool.ToString yields "True" or "False"; lowering it gives "true" or "false", the
                // lexical form xs:boolean accepts.
                findEvents.Add(new XElement(tse + "IncludeStartState", includeStartState.ToString().ToLower()));
                findEvents.Add(new XElement(tse + "MaxMatches", maxMatches));

                if (keepAliveTime.HasValue)
                {
                    findEvents.Add(new XElement(tse + "KeepAliveTime", XmlConvert.ToString(keepAliveTime.Value)));
                }

                string soapRequest = BuildSoapRequest("FindEvents", findEvents);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search token
                return ParseSearchToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error finding events");
                throw;
            }
        }

        /// <summary>
        /// Get search results for an event search
        /// </summary>
        public async Task<List<FindEventResult>> GetEventSearchResultsAsync(string searchToken, int minResults = 1, int maxResults = 100, TimeSpan? waitTime = null)
        {
            // Mirrors GetRecordingSearchResultsAsync but uses the event operation name, and parses
            // tse:Event entries instead of recording entries.
            try
            {
                // Build the GetEventSearchResults request
                XElement getResults = new XElement(tse + "GetEventSearchResults",
                    new XElement(tse + "SearchToken", searchToken),
                    new XElement(tse + "MinResults", minResults),
                    new XElement(tse + "MaxResults", maxResults)
                );

                if (waitTime.HasValue)
                {
                    getResults.Add(new XElement(tse + "WaitTime", XmlConvert.ToString(waitTime.Value)));
                }

                string soapRequest = BuildSoapRequest("GetEventSearchResults", getResults);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search results
                return ParseEventSearchResults(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting event search results for token " + searchToken);
                throw;
            }
        }

        /// <summary>
        /// Find PTZ positions matching the specified criteria
        /// </summary>
        public async Task<string> FindPTZPositionAsync(
            DateTime startPoint,
            DateTime? endPoint,
            SearchScope scope,
            PTZPositionFilter? searchFilter = null,
            int maxMatches = 100,
            TimeSpan? keepAliveTime = null)
        {
            // Same shape as FindEventsAsync without IncludeStartState: StartPoint, optional
            // EndPoint, Scope, optional SearchFilter, MaxMatches, optional KeepAliveTime. The
            // result is again a search token, or an empty string.
            try
            {
                // Build the FindPTZPosition request
                XElement findPTZ = new XElement(tse + "FindPTZPosition",
                    new XElement(tse + "StartPoint", startPoint.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                );

                if (endPoint.HasValue)
                {
                    findPTZ.Add(new XElement(tse + "EndPoint", endPoint.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
                }

                findPTZ.Add(SerializeSearchScope(scope));

                if (searchFilter != null)
                {
                    // Only the bounds set on the filter are written, so a filter with no values
                    // produces an empty SearchFilter element.
                    findPTZ.Add(SerializePTZPositionFilter(searchFilter));
                }

                findPTZ.Add(new XElement(tse + "MaxMatches", maxMatches));

                if (keepAliveTime.HasValue)
                {
                    findPTZ.Add(new XElement(tse + "KeepAliveTime", XmlConvert.ToString(keepAliveTime.Value)));
                }

                string soapRequest = BuildSoapRequest("FindPTZPosition", findPTZ);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search token
                return ParseSearchToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error finding PTZ position");
                throw;
            }
        }

        /// <summary>
        /// Find metadata matching the specified criteria
        /// </summary>
        public async Task<string> FindMetadataAsync(
            DateTime startPoint,
            DateTime? endPoint,
            SearchScope scope,
            MetadataFilter? metadataFilter = null,
            int maxMatches = 100,
            TimeSpan? keepAliveTime = null)
        {
            // Same layout as FindPTZPositionAsync, with a MetadataFilter element in the filter
            // position.
            try
            {
                // Build the FindMetadata request
                XElement findMetadata = new XElement(tse + "FindMetadata",
                    new XElement(tse + "StartPoint", startPoint.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                );

                if (endPoint.HasValue)
                {
                    findMetadata.Add(new XElement(tse + "EndPoint", endPoint.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
                }

                findMetadata.Add(SerializeSearchScope(scope));

                if (metadataFilter != null)
                {
                    findMetadata.Add(SerializeMetadataFilter(metadataFilter));
                }

                findMetadata.Add(new XElement(tse + "MaxMatches", maxMatches));

                if (keepAliveTime.HasValue)
                {
                    findMetadata.Add(new XElement(tse + "KeepAliveTime", XmlConvert.ToString(keepAliveTime.Value)));
                }

                string soapRequest = BuildSoapRequest("FindMetadata", findMetadata);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search token
                return ParseSearchToken(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error finding metadata");
                throw;
            }
        }

        /// <summary>
        /// Get information about a recording
        /// </summary>
        public async Task<RecordingInformation> GetRecordingInformationAsync(string recordingToken)
        {
            // Only the first tse:RecordingInformation element in the response is read. When it is
            // absent, an empty RecordingInformation is returned instead of an error.
            try
            {
                // Build the GetRecordingInformation request
                XElement getInfo = new XElement(tse + "GetRecordingInformation",
                    new XElement(tse + "RecordingToken", recordingToken)
                );

                string soapRequest = BuildSoapRequest("GetRecordingInformation", getInfo);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse recording information
                return ParseRecordingInformation(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting recording information for " + recordingToken);
                throw;
            }
        }

        /// <summary>
        /// Get media attributes for a time point
        /// </summary>
        public async Task<List<TrackInformation>> GetMediaAttributesAsync(List<string> recordingTokens, DateTime time)
        {
            // Each token becomes its own repeated RecordingTokens element after Time. An empty
            // list sends only Time, and a null list throws at the foreach, which is then logged
            // and rethrown.
            try
            {
                // Build the GetMediaAttributes request
                XElement getAttributes = new XElement(tse + "GetMediaAttributes",
                    new XElement(tse + "Time", time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))
                );

                foreach (string token in recordingTokens)
                {
                    getAttributes.Add(new XElement(tse + "RecordingTokens", token));
                }

                string soapRequest = BuildSoapRequest("GetMediaAttributes", getAttributes);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse media attributes
                return ParseMediaAttributes(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting media attributes");
                throw;
            }
        }

        /// <summary>
        /// End a search session
        /// </summary>
        public async Task EndSearchAsync(string searchToken)
        {
            // The parsed response is discarded. Only an HTTP failure or unparsable XML surfaces,
            // and it is rethrown like in the other operations.
            try
            {
                // Build the EndSearch request
                XElement endSearch = new XElement(tse + "EndSearch",
                    new XElement(tse + "SearchToken", searchToken)
                );

                string soapRequest = BuildSoapRequest("EndSearch", endSearch);
                await SendRequestAsync(soapRequest);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error ending search " + searchToken);
                throw;
            }
        }

        /// <summary>
        /// Get the current state of a search session
        /// </summary>
        public async Task<SearchState> GetSearchStateAsync(string searchToken)
        {
            // Unlike the other operations, every error here is swallowed and turned into
            // SearchState.Unknown. A network failure therefore looks the same to the caller as a
            // missing State element.
            try
            {
                // Build the GetSearchState request
                XElement getState = new XElement(tse + "GetSearchState",
                    new XElement(tse + "SearchToken", searchToken)
                );

                string soapRequest = BuildSoapRequest("GetSearchState", getState);
                XDocument response = await SendRequestAsync(soapRequest);

                // Parse search state
                return ParseSearchState(response);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error getting search state for " + searchToken);
                return SearchState.Unknown;
            }
        }

        #region Private Helper Methods


        /// <summary>
        /// Builds the envelope with soap, tse and tt prefixes declared on the root, then a Header,
        /// then a Body holding the given element. The action argument is not used when building the
        /// envelope.
        /// </summary>
        private string BuildSoapRequest(string action, XElement body)
        {
            // SendRequestAsync reads the same flag for the content type, so envelope and content
            // type match as long as the flag isn't changed between the two steps.
            XNamespace soapNs = _useSoap11 ? soap11 : soap12;
            XElement envelope = new XElement(soapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", soapNs.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tse", tse.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "tt", tt.NamespaceName)
            );

            // When the authenticator can produce a WS-Security header, that header goes into the
            // SOAP envelope. The HTTP Authorization header in SendRequestAsync is asked for
            // regardless, so an authenticator may supply either one or both.
            if (_authenticator is IWsseAuthenticator wsseAuth)
            {
                string wsseHeader = wsseAuth.GenerateWsseSecurityHeader(_credentials);
                // The header string is parsed inside a wrapper that declares only the soap prefix.
                // The fragment must be well-formed XML that declares any other prefixes it uses
                // itself, otherwise XElement.Parse throws.
                XElement header = XElement.Parse($"<soap:Header xmlns:soap='{soapNs.NamespaceName}'>{wsseHeader}</soap:Header>");
                envelope.Add(header);
            }
            else
            {
                // An empty Header element is still emitted, so every envelope has the
                // Header-then-Body layout.
                envelope.Add(new XElement(soapNs + "Header"));
            }

            XElement bodyElement = new XElement(soapNs + "Body");
            bodyElement.Add(body);
            envelope.Add(bodyElement);
            return envelope.ToString();
        }

        /// <summary>
        /// Takes effect from the next request built, because both BuildSoapRequest and
        /// SendRequestAsync read the field on each call.
        /// </summary>
        public void UseSoap11(bool useSoap11)
        {
            _useSoap11 = useSoap11;
        }

        /// <summary>
        /// Posts the envelope to the configured endpoint, attaches an Authorization header when the
        /// authenticator returns one, and parses the reply as XML. Non-success status codes and
        /// unparsable bodies both end in an exception, which is logged and rethrown.
        /// </summary>
        private async Task<XDocument> SendRequestAsync(string requestXml)
        {
            try
            {
                // SOAP 1.1 is sent as text/xml and SOAP 1.2 as application/soap+xml, each with
                // UTF-8 encoding.
                string contentType = _useSoap11 ? "text/xml" : "application/soap+xml";
                var request = new HttpRequestMessage(HttpMethod.Post, _searchEndpoint)
                {
                    Content = new StringContent(requestXml, Encoding.UTF8, contentType)
                };

                // A null result leaves the request without an Authorization header, for example
                // when authentication is carried only in the SOAP header.
                var authHeader = await _authenticator.GetAuthHeaderAsync(request, _credentials);
                if (authHeader != null)
                {
                    request.Headers.Authorization = authHeader;
                }

                var response = await _httpClient.SendAsync(request);
                // The body is read before the status check so that error replies, such as SOAP
                // faults, are written to the log together with the status code.
                string responseXml = await response.Content.ReadAsStringAsync();
                _logger?.LogDebug("Search service response (SOAP " + (_useSoap11 ? "1.1" : "1.2") + "): " + responseXml);

                if (!response.IsSuccessStatusCode)
                {
                    _logger?.LogError($"Search service request failed: {response.StatusCode} - {responseXml}");
                    // Only the status code goes into the exception message; the response body
                    // appears only in the log.
                    throw new Exception($"Search service request failed: {response.StatusCode}");
                }

                // XDocument.Parse throws XmlException when the body is not XML, for example an
                // HTML error page returned with a success status.
                return XDocument.Parse(responseXml);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error sending search service request");
                throw;
            }
        }

        /// <summary>
        /// Empty IncludedSources and IncludedRecordings lists are skipped, and so is an empty
        /// filter string. With nothing set, the result is an empty Scope element. Both lists must
        /// be non-null, since their Count is read directly.
        /// </summary>
        private XElement SerializeSearchScope(SearchScope scope)
        {
            XElement searchScope = new XElement(tse + "Scope");

            // Add included sources
            if (scope.IncludedSources.Count > 0)
            {
                XElement includedSources = new XElement(tt + "IncludedSources");
                foreach (var source in scope.IncludedSources)
                {
                    XElement sourceRef = new XElement(tt + "SourceToken", source.Token);
                    // The Type attribute is added only when non-empty. It is unqualified, so it
                    // carries no namespace prefix.
                    if (!string.IsNullOrEmpty(source.Type))
                    {
                        sourceRef.Add(new XAttribute("Type", source.Type));
                    }
                    includedSources.Add(sourceRef);
                }
                searchScope.Add(includedSources);
            }

            // Add included recordings
            if (scope.IncludedRecordings.Count > 0)
            {
                XElement includedRecordings = new XElement(tt + "IncludedRecordings");
                foreach (var recording in scope.IncludedRecordings)
                {
                    // Each recording token becomes its own RecordingToken element inside
                    // IncludedRecordings.
                    includedRecordings.Add(new XElement(tt + "RecordingToken", recording));
                }
                searchScope.Add(includedRecordings);
            }

            // Add recording information filter
            if (!string.IsNullOrEmpty(scope.RecordingInformationFilter))
            {
                // The filter string is placed as element text, so XElement escapes any markup
                // characters rather than inserting them as XML.
                searchScope.Add(new XElement(tt + "RecordingInformationFilter", scope.RecordingInformationFilter));
            }

            return searchScope;
        }

        /// <summary>
        /// Each topic expression becomes a separate TopicExpression element, in list order. An
        /// empty list together with empty MessageContent yields an empty SearchFilter element.
        /// </summary>
        private XElement SerializeEventFilter(EventFilter filter)
        {
            XElement searchFilter = new XElement(tse + "SearchFilter");

            foreach (var topicExpr in filter.TopicExpression)
            {
                searchFilter.Add(new XElement(tt + "TopicExpression", topicExpr));
            }

            if (!string.IsNullOrEmpty(filter.MessageContent))
            {
                searchFilter.Add(new XElement(tt + "MessageContent", filter.MessageContent));
            }

            return searchFilter;
        }

        /// <summary>
        /// Each of the six pan, tilt and zoom bounds is optional on its own, so a filter can limit
        /// one axis or one side of a range. XElement writes the numeric values through XmlConvert,
        /// which is culture-independent.
        /// </summary>
        private XElement SerializePTZPositionFilter(PTZPositionFilter filter)
        {
            XElement searchFilter = new XElement(tse + "SearchFilter");

            if (filter.MinPanPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MinPanPosition", filter.MinPanPosition.Value));
            if (filter.MaxPanPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MaxPanPosition", filter.MaxPanPosition.Value));
            if (filter.MinTiltPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MinTiltPosition", filter.MinTiltPosition.Value));
            if (filter.MaxTiltPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MaxTiltPosition", filter.MaxTiltPosition.Value));
            if (filter.MinZoomPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MinZoomPosition", filter.MinZoomPosition.Value));
            if (filter.MaxZoomPosition.HasValue)
                searchFilter.Add(new XElement(tt + "MaxZoomPosition", filter.MaxZoomPosition.Value));

            // The value's text form is lowercased before it is written, the same way
            // IncludeStartState is formatted.
            if (filter.EnterOrExit.HasValue)
                searchFilter.Add(new XElement(tt + "EnterOrExit", filter.EnterOrExit.Value.ToString().ToLower()));

            return searchFilter;
        }

        /// <summary>
        /// The MetadataStreamFilter element is always written. A null filter value gives an empty
        /// element rather than omitting it.
        /// </summary>
        private XElement SerializeMetadataFilter(MetadataFilter filter)
        {
            return new XElement(tse + "MetadataFilter",
                new XElement(tt + "MetadataStreamFilter", filter.MetadataStreamFilter)
            );
        }

        /// <summary>
        /// Descendants searches the whole response, so the SearchToken element may sit at any
        /// depth; without one the result is an empty string, not null.
        /// </summary>
        private string ParseSearchToken(XDocument response)
        {
            return response.Descendants(tse + "SearchToken").FirstOrDefault()?.Value ?? string.Empty;
        }

        /// <summary>
        /// Every tse:RecordingInformation element found anywhere in the response yields one result.
        /// The same element supplies the token, the recording details through the XElement overload
        /// of ParseRecordingInformation, and the tt:Track children.
        /// </summary>
        private List<FindRecordingResult> ParseRecordingSearchResults(XDocument response)
        {
            List<FindRecordingResult> results = new List<FindRecordingResult>();

            foreach (var result in response.Descendants(tse + "RecordingInformation"))
            {
                var searchResult = new FindRecordingResult
                {
                    RecordingToken = result.Element(tt + "RecordingToken")?.Value ?? string.Empty,
                    RecordingInformation = ParseRecordingInformation(result)
                };

                // Parse tracks
                foreach (var trackElem in result.Elements(tt + "Track"))
                {
                    // Tracks are appended to the result's existing TrackInformation collection in
                    // document order.
                    searchResult.TrackInformation.Add(ParseTrackInformation(trackElem));
                }

                results.Add(searchResult);
            }

            return results;
        }

        private List<FindEventResult> ParseEventSearchResults(XDocument response)
        {
            List<FindEventResult> results = new List<FindEventResult>();

            // Each tse:Event element yields one result. StartStateEvent defaults to false when
            // missing, while text other than true or false makes bool.Parse throw.
            foreach (var evt in response.Descendants(tse + "Event"))
            {
                var eventResult = new FindEventResult
                {
                    RecordingToken = evt.Element(tt + "RecordingToken")?.Value ?? string.Empty,
                    TrackToken = evt.Element(tt + "TrackToken")?.Value ?? string.Empty,
                    StartStateEvent = bool.Parse(evt.Element(tt + "StartStateEvent")?.Value ?? "false")
                };

                // The Time element is parsed with DateTime.Parse, which throws on text it cannot
                // read. When the element is missing, Time keeps its default.
                string? timeStr = evt.Element(tt + "Time")?.Value;
                if (!string.IsNullOrEmpty(timeStr))
                    eventResult.Time = DateTime.Parse(timeStr);

                // Parse the event details
                var eventElem = evt.Element(tt + "Event");
                // The details come from a nested tt:Event element. When it is missing, the result
                // keeps its default Event.
                if (eventElem != null)
                {
                    eventResult.Event = new RecordingEvent
                    {
                        Topic = eventElem.Element(tt + "Topic")?.Value ?? string.Empty,
                        Time = eventResult.Time
                    };

                    // Extract simple items
                    foreach (var item in eventElem.Elements(tt + "SimpleItem"))
                    {
                        string? name = item.Attribute("Name")?.Value;
                        string? value = item.Attribute("Value")?.Value;

                        // A SimpleItem missing either its Name or its Value attribute is skipped.
                        // When a name repeats, the indexer keeps the last value.
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                        {
                            eventResult.Event.SimpleItems[name] = value;
                        }
                    }
                }

                results.Add(eventResult);
            }

            return results;
        }

        /// <summary>
        /// Picks the first tse:RecordingInformation in the response and delegates to the XElement
        /// overload, which also handles the case where none is found.
        /// </summary>
        private RecordingInformation ParseRecordingInformation(XDocument response)
        {
            XElement? recordingInfo = response.Descendants(tse + "RecordingInformation").FirstOrDefault();
            return ParseRecordingInformation(recordingInfo);
        }

        /// <summary>
        /// A null element produces a default RecordingInformation, so callers never receive null
        /// from either overload.
        /// </summary>
        private RecordingInformation ParseRecordingInformation(XElement? elem)
        {
            if (elem == null)
                return new RecordingInformation();

            // EarliestRecording and LatestRecording record only whether the element is present;
            // the element's contents are not read.
            var info = new RecordingInformation
            {
                EarliestRecording = elem.Element(tt + "EarliestRecording") != null,
                LatestRecording = elem.Element(tt + "LatestRecording") != null,
                Content = elem.Element(tt + "Content")?.Value
            };

            // Parse recording status
            var statusElem = elem.Element(tt + "RecordingStatus");
            // Status fields fall back to empty strings one by one, so a partial RecordingStatus
            // still produces an object.
            if (statusElem != null)
            {
                info.RecordingStatus = new RecordingSourceInformation
                {
                    SourceId = statusElem.Element(tt + "SourceId")?.Value ?? string.Empty,
                    Name = statusElem.Element(tt + "Name")?.Value ?? string.Empty,
                    Location = statusElem.Element(tt + "Location")?.Value ?? string.Empty,
                    Description = statusElem.Element(tt + "Description")?.Value ?? string.Empty,
                    Address = statusElem.Element(tt + "Address")?.Value ?? string.Empty
                };
            }

            return info;
        }

        /// <summary>
        /// Each tse:MediaAttributes element anywhere in the response becomes one TrackInformation,
        /// in document order. When there are none, the list is empty.
        /// </summary>
        private List<TrackInformation> ParseMediaAttributes(XDocument response)
        {
            List<TrackInformation> attributes = new List<TrackInformation>();

            // Find all MediaAttributes elements in the response
            foreach (var mediaAttr in response.Descendants(tse + "MediaAttributes"))
            {
                attributes.Add(ParseTrackInformation(mediaAttr));
            }

            return attributes;
        }

        /// <summary>
        /// Shared by the media-attribute and recording-search parsers. Missing text fields become
        /// empty strings, while optional nested sections stay at their defaults when absent.
        /// </summary>
        private TrackInformation ParseTrackInformation(XElement elem)
        {
            var track = new TrackInformation
            {
                TrackToken = elem.Element(tt + "TrackToken")?.Value ?? string.Empty,
                Description = elem.Element(tt + "Description")?.Value ?? string.Empty
            };

            // Parse track type
            string? trackTypeStr = elem.Element(tt + "TrackType")?.Value;
            if (!string.IsNullOrEmpty(trackTypeStr))
            {
                // When the text matches no TrackType name, TryParse leaves the default value, zero
                // of the enum, and that value is assigned instead of throwing.
                Enum.TryParse(trackTypeStr, out TrackType trackType);
                track.TrackType = trackType;
            }

            // Parse data range
            string? fromStr = elem.Element(tt + "DataFrom")?.Value;
            if (!string.IsNullOrEmpty(fromStr))
            {
                // DateTime.Parse throws FormatException on unreadable text. That exception
                // propagates out of whichever public method invoked the parser.
                track.DataFrom = DateTime.Parse(fromStr);
            }

            string? toStr = elem.Element(tt + "DataTo")?.Value;
            if (!string.IsNullOrEmpty(toStr))
            {
                track.DataTo = DateTime.Parse(toStr);
            }

            // Parse video attributes
            var videoAttrs = elem.Element(tt + "VideoAttributes");
            if (videoAttrs != null)
            {
                // Bitrate and Framerate become null when missing or non-numeric. Width and Height
                // fall back to 0 when missing but throw when present and malformed. Framerate is
                // parsed with invariant culture, so "29.97" reads as 29.97.
                track.VideoAttributes = new VideoAttributes
                {
                    Bitrate = int.TryParse(videoAttrs.Element(tt + "Bitrate")?.Value, out int bitrate) ? bitrate : null,
                    Width = int.Parse(videoAttrs.Element(tt + "Width")?.Value ?? "0"),
                    Height = int.Parse(videoAttrs.Element(tt + "Height")?.Value ?? "0"),
                    Framerate = float.TryParse(videoAttrs.Element(tt + "Framerate")?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float framerate) ? framerate : null,
                    Encoding = videoAttrs.Element(tt + "Encoding")?.Value
                };
            }

            // Parse audio attributes
            var audioAttrs = elem.Element(tt + "AudioAttributes");
            if (audioAttrs != null)
            {
                track.AudioAttributes = new AudioAttributes
                {
                    Bitrate = int.TryParse(audioAttrs.Element(tt + "Bitrate")?.Value, out int bitrate) ? bitrate : null,
                    Encoding = audioAttrs.Element(tt + "Encoding")?.Value,
                    Samplerate = int.TryParse(audioAttrs.Element(tt + "Samplerate")?.Value, out int samplerate) ? samplerate : null
                };
            }

            // Parse metadata attributes
            var metadataAttrs = elem.Element(tt + "MetadataAttributes");
            if (metadataAttrs != null)
            {
                // Each capability flag defaults to false when its element is missing. Any text
                // other than true or false, ignoring case, makes bool.Parse throw.
                track.MetadataAttributes = new MetadataAttributes
                {
                    CanContainPTZ = bool.Parse(metadataAttrs.Element(tt + "CanContainPTZ")?.Value ?? "false"),
                    CanContainAnalytics = bool.Parse(metadataAttrs.Element(tt + "CanContainAnalytics")?.Value ?? "false"),
                    CanContainNotifications = bool.Parse(metadataAttrs.Element(tt + "CanContainNotifications")?.Value ?? "false")
                };
            }

            return track;
        }

        private SearchState ParseSearchState(XDocument response)
        {
            string? stateText = response.Descendants(tse + "State").FirstOrDefault()?.Value;

            if (!string.IsNullOrEmpty(stateText))
            {
                // When the text matches no SearchState name, TryParse yields the enum's zero value
                // rather than Unknown. Unknown is returned only when the State element is missing
                // or empty.
                Enum.TryParse(stateText, out SearchState state);
                return state;
            }

            return SearchState.Unknown;
        }

        #endregion
    }
}
