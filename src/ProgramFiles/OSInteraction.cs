/*
 * Builds a warranty obligation request for a batch of devices, posts it through AWSUtil and turns
 * the XML reply into one OSReply per device returned. QueryOS serializes an OSRequest holding the
 * client id and the caller's ProductInfo list, stops on any fault in the deserialized
 * GetOSResponse, then loads its Response string as XML and passes each return element that names
 * both a serial and a product number to the OSReply constructor. That constructor does most of the
 * work: it builds an Obligation per service obligation node, sorts it into warranty, hardware or
 * software coverage, widens the matching date ranges, and collects countries and message codes
 * into CSV strings. Failures are not thrown to the caller but gathered as text in ErrorText, on
 * the interaction for request-level problems and on each reply for parse problems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace OSInteraction
{

    // Client to WSA: Request for warranty information
    //****************************************************************
    //  operation that triggers this:  GetOSResponse( OSRequest request )
    //  source schema
    // <xsd:element name="OSRequest">
    //                  <xsd:complexType>
    //                      <xsd:sequence>
    //                          <xsd:element name="ClientId" type="xsd:string" minOccurs="1" maxOccurs="1" />
    //                          <xsd:element name="Devices" minOccurs="1" maxOccurs="10" >
    //                              <xsd:complexType>
    //                                  <xsd:sequence>
    //                                      <xsd:element name="SerialNumber" minOccurs="1" maxOccurs="1" type="xsd:string"/>
    //                                      <xsd:element name="ProductNumber" type="xsd:string"/>
    //                                      <xsd:element name="CountryCode" type="xsd:string"/>
    //                                  </xsd:sequence>
    //                              </xsd:complexType>
    //                          </xsd:element>
    //                      </xsd:sequence>
    //                  </xsd:complexType>
    //              </xsd:element>
    class OSInteraction
    {
        /// <summary>
        /// Client id copied into every request; QueryOS also compares it to pick the post timeout.
        /// </summary>
        private string OSClientId;
        /// <summary>
        /// Cleared at the start of each QueryOS call; it holds the reason when the returned list is
        /// empty and is also filled through the out parameter of AWSUtil.WebPost.
        /// </summary>
        public string ErrorText;

        /// <summary>
        /// One device entry of the request, shaped like the Devices element of the schema above;
        /// the constructor stores its arguments as given, with no trimming or checks.
        /// </summary>
        public class ProductInfo
        {
            public string SerialNumber;
            public string ProductNumber;
            public string CountryCode;

            public ProductInfo(string sn, string pn, string cc)
            {
                SerialNumber = sn;
                ProductNumber = pn;
                CountryCode = cc;
            }
        }

        /// <summary>
        /// Root object given to SerializeUtil.Serialize; QueryOS creates it with the empty
        /// constructor and then fills ClientId and Devices.
        /// </summary>
        public class OSRequest
        {
            public string ClientId;
            /// <summary>
            /// QueryOS assigns the caller's list itself here, not a copy.
            /// </summary>
            public IList<ProductInfo> Devices;

            //add default constructor
            public OSRequest()
            {
            }
        }

        // ServiceObligation is what is called Obligation in AWS
        public class Obligation
        {
            // service obligation date
            public DateTime StartDate;
            public DateTime EndDate;
            public string WarrantyTypeCode;
            public string CountryCode;
            public string ServiceObligationTypeCode;
            /// <summary>
            /// Filled by OSReply from the matching header offer nodes; a code starting with SS or
            /// HS, or equal to FR or BW, decides the obligation's category before the type codes
            /// are consulted.
            /// </summary>
            public List<string> ServiceProductTypeCodesList;

            /// <summary>
            /// Joins the codes with commas in list order, e.g. the list HS1, FR gives "HS1,FR". The
            /// count check matters because Aggregate without a seed throws on an empty sequence, so
            /// an empty list returns an empty string instead.
            /// </summary>
            public string ServiceProductTypeCodesCSV
            {
                get
                {
                    if (ServiceProductTypeCodesList.Count != 0)
                    {
                        return ServiceProductTypeCodesList.Aggregate((x, y) => (x + "," + y));
                    }
                    return string.Empty;
                }
            }

            /// <summary>
            /// Reads only a ten-character YYYY-MM-DD layout: year from characters 0 to 3, month
            /// from 5 and 6, day from 8 and 9, with the characters at 4 and 7 ignored. Any other
            /// length, non-digit text or an impossible day or month makes the parse throw and falls
            /// back to DateTime.MinValue, whose year of 1 OSReply treats as no date.
            /// </summary>
            private DateTime ConvertToDate(string dateStr)
            {
                if (!string.IsNullOrEmpty(dateStr) && dateStr.Length == 10)
                {
                    try
                    {
                        return new DateTime(Convert.ToInt32(dateStr.Substring(0, 4)), Convert.ToInt32(dateStr.Substring(5, 2)), Convert.ToInt32(dateStr.Substring(8, 2)));
                    }
                    catch
                    {
                    }
                }
                return DateTime.MinValue;
            }

            /// <summary>
            /// The type codes start empty and the code list starts empty, so OSReply can compare
            /// and iterate them without null checks; a null country makes Trim throw, which OSReply
            /// catches for that obligation.
            /// </summary>
            public Obligation(string startDateStr, string endDateStr, string iso2Country)
            {
                StartDate = ConvertToDate(startDateStr);
                EndDate = ConvertToDate(endDateStr);
                WarrantyTypeCode = string.Empty;
                CountryCode = iso2Country.Trim();
                ServiceObligationTypeCode = string.Empty;
                ServiceProductTypeCodesList = new List<string>();
            }
        }

        /// <summary>
        /// Built from one message element of the reply; a missing messageCode or messageText child,
        /// or a code that is not an integer, throws and the caller logs the error instead of adding
        /// the message.
        /// </summary>
        public class ObligationMessage
        {
            public int MessageCode;
            public string MessageText;

            public ObligationMessage(XmlNode messageNode)
            {
                MessageCode = Convert.ToInt32(messageNode.SelectSingleNode("messageCode").InnerText);
                MessageText = messageNode.SelectSingleNode("messageText").InnerText;
                XmlNode n = messageNode.SelectSingleNode("messageComment");
                if (n != null)
                {
                    // An optional comment is appended in brackets, e.g. text "Not found" with
                    // comment "X" becomes "Not found [X]".
                    MessageText += " [" + n.InnerText + "]";
                }
            }
        }

        /// <summary>
        /// Result for one device; the constructor walks the reply node once and derives from it the
        /// coverage flags, the three date ranges, the country list and the messages.
        /// </summary>
        public class OSReply
        {
            // all the warranty obligations have been filtered and added to one date range
            public string SerialNumber;
            public string ProductNumber;
            //
            public bool HardwareCarepackPresent;
            public bool SoftwareCarepackPresent;
            public XmlNode OSReplyXml;
            /// <summary>
            /// Gets one line per obligation or message that failed to parse; the reply still
            /// carries everything that did parse.
            /// </summary>
            public string ErrorText;
            // Warranty Start Date
            public DateTime WSD;
            // Warranty End Date
            public DateTime WED;
            // Hardware Start Date
            public DateTime HSD;
            // Hardware End Date
            public DateTime HED;
            // Software Start Date
            public DateTime SSD;
            // Software End Date
            public DateTime SED;
            public List<Obligation> Obligations;
            public List<ObligationMessage> Messages;
            /// <summary>
            /// Comma-separated country codes: warranty countries first with the field country at
            /// the front, then care pack countries, each text added once.
            /// </summary>
            public string CountriesCSV;
            /// <summary>
            /// Message codes joined with commas in parse order, e.g. codes 100 and 200 give
            /// "100,200"; empty when no message parsed.
            /// </summary>
            public string MessageCodesCSV
            {
                get
                {
                    string csv = string.Empty;
                    foreach (ObligationMessage oh in Messages)
                    {
                        csv = csv + (csv == string.Empty ? oh.MessageCode.ToString() : ("," + oh.MessageCode.ToString()));
                    }
                    return csv;
                }
            }

            public OSReply(string sn, string pn, XmlNode replyXml)
            {
                ErrorText = string.Empty;
                ProductNumber = pn;
                SerialNumber = sn;
                OSReplyXml = replyXml;
                HardwareCarepackPresent = false;
                SoftwareCarepackPresent = false;
                Obligations = new List<Obligation>();
                Messages = new List<ObligationMessage>();
                CountriesCSV = string.Empty;
                List<string> warrantyCountries = new List<string>();
                List<string> cpCountries = new List<string>();
                string fieldCountry = null;
                // Each service obligation is handled inside its own try, so a node without a start
                // date, end date or country element is skipped with a line in ErrorText while
                // later nodes still count.
                foreach (XmlNode n in replyXml.SelectNodes("lnkServiceObligations"))
                {
                    // flag to indicate whether this obligation applies to warranty, hw carepack or sw carepack
                    bool isWarranty = false;
                    bool isHarwareCarepack = false;
                    bool isSoftwareCarepack = false;

                    try
                    {
                        Obligation o = new Obligation(n.SelectSingleNode("serviceObligationStartDate").InnerText, n.SelectSingleNode("serviceObligationEndDate").InnerText,
                                                                n.SelectSingleNode("iso2CharacterCountryCode").InnerText.Trim());
                        XmlNode obligationTypeCodeNode = n.SelectSingleNode("serviceObligationTypeCode");
                        if (null != obligationTypeCodeNode)
                        {
                            o.ServiceObligationTypeCode = obligationTypeCodeNode.InnerText;
                        }
                        XmlNode warrantyCodeNode = n.SelectSingleNode("warrantyTypeCode");
                        if (warrantyCodeNode != null)
                        {
                            o.WarrantyTypeCode = warrantyCodeNode.InnerText;
                        }
                        XmlNode serviceObligationIdentifierNode = n.SelectSingleNode("serviceObligationIdentifier");
                        if (serviceObligationIdentifierNode != null)
                        {
                            // Header offers belong to this obligation when their
                            // serviceObligationIdentifier text matches; every matching offer adds
                            // its product type code, in document order.
                            foreach (XmlNode n2 in replyXml.SelectNodes("lnkServiceObligationHeaderOffer[serviceObligationIdentifier='" +
                                                                                serviceObligationIdentifierNode.InnerText + "']"))
                            {
                                XmlNode serviceProductCodeNode = n2.SelectSingleNode("serviceProductTypeCode");
                                if (null != serviceProductCodeNode)
                                {
                                    o.ServiceProductTypeCodesList.Add(serviceProductCodeNode.InnerText);
                                }
                            }
                        }
                        // Product type codes are checked first: an SS prefix marks software care
                        // pack, an HS prefix or BW marks hardware care pack and FR marks warranty,
                        // and several codes can set several flags. The type codes below are used
                        // only when none of these matched.
                        bool sortedByProductCode = false;
                        if (o.ServiceProductTypeCodesList.Count > 0)
                        {
                            foreach (string serviceProductCode in o.ServiceProductTypeCodesList)
                            {
                                if (serviceProductCode.StartsWith("SS"))
                                {
                                    isSoftwareCarepack = true;
                                }
                                else if (serviceProductCode.StartsWith("HS"))
                                {
                                    isHarwareCarepack = true;
                                }
                                else if (serviceProductCode == "FR")
                                {
                                    isWarranty = true;
                                    // Every warranty hit overwrites fieldCountry, so the last
                                    // warranty obligation in the reply decides the field country.
                                    fieldCountry = o.CountryCode;
                                }
                                else if (serviceProductCode == "BW")
                                {
                                    isHarwareCarepack = true;
                                }
                            }

                        }
                        if (isSoftwareCarepack | isHarwareCarepack | isWarranty)
                        {
                            sortedByProductCode = true;
                        }
                        // determine whether the obligation is warranty, hw or sw care pack
                        if (!sortedByProductCode)
                        {
                            // Type W means warranty, plus hardware care pack when the warranty
                            // type is BW; types C and P count as both warranty and hardware care
                            // pack; otherwise warranty type FR means warranty and BW means
                            // hardware care pack. Anything else sets no flag, yet the obligation
                            // is still added to Obligations.
                            if (o.ServiceObligationTypeCode == "W")
                            {
                                isWarranty = true;
                                fieldCountry = o.CountryCode;
                                if (o.WarrantyTypeCode == "BW")
                                {
                                    isHarwareCarepack = true;
                                }
                            }
                            else if (o.ServiceObligationTypeCode == "C" || o.ServiceObligationTypeCode == "P")
                            {
                                isWarranty = true;
                                isHarwareCarepack = true;
                            }
                            else if (o.WarrantyTypeCode == "FR")
                            {
                                isWarranty = true;
                                fieldCountry = o.CountryCode;
                            }
                            else if (o.WarrantyTypeCode == "BW")
                            {
                                isHarwareCarepack = true;
                            }
                        }
                        // Only obligations with both dates parsed (year above 1) change a range,
                        // and a range bound still at year 1 counts as unset; starts take the
                        // earliest date, ends the latest. A warranty obligation that is also a
                        // care pack can extend WED but never moves WSD. Example: a warranty over
                        // days 0 to 365 and a C-type obligation over days -200 to 1000 give WSD at
                        // day 0, WED at day 1000, and HSD to HED from day -200 to 1000.
                        if (isWarranty && o.StartDate.Year > 1 && o.EndDate.Year > 1)
                        {
                            if (!isHarwareCarepack && !isSoftwareCarepack)
                            {
                                if (WSD.Year == 1 || WSD > o.StartDate)
                                    WSD = o.StartDate;
                            }
                            if (WED.Year == 1 || WED < o.EndDate)
                                WED = o.EndDate;
                            warrantyCountries.Add(o.CountryCode);
                        }
                        if (isHarwareCarepack && o.StartDate.Year > 1 && o.EndDate.Year > 1)
                        {
                            if (HSD.Year == 1 || HSD > o.StartDate)
                                HSD = o.StartDate;
                            if (HED.Year == 1 || HED < o.EndDate)
                                HED = o.EndDate;
                            // The present flags are set only inside these date-checked blocks, so
                            // a care pack with an unparsed date leaves its flag false.
                            HardwareCarepackPresent = true;
                            cpCountries.Add(o.CountryCode);
                        }
                        if (isSoftwareCarepack && o.StartDate.Year > 1 && o.EndDate.Year > 1)
                        {
                            if (SSD.Year == 1 || SSD > o.StartDate)
                                SSD = o.StartDate;
                            if (SED.Year == 1 || SED < o.EndDate)
                                SED = o.EndDate;
                            SoftwareCarepackPresent = true;
                            cpCountries.Add(o.CountryCode);
                        }
                        Obligations.Add(o);

                    }
                    catch (Exception e)
                    {
                        ErrorText += "Exception creating Obligation class: " + e.Message + "\r\n";
                    }
                }
                // add first the warranty field country so it is read as the chosen one
                // it reads the first in a csv list
                // if the country is already in but not first, make it first in the list
                if (!string.IsNullOrEmpty(fieldCountry))
                {
                    // Puts the field country at the front because readers take the first CSV
                    // entry. If it is already first nothing changes; if it appears later or not at
                    // all, it is inserted at index 0 and any later copy is dropped by the CSV loop
                    // below.
                    if (warrantyCountries.Count == 0 || String.Compare(warrantyCountries[0], fieldCountry) != 0)
                    {
                        warrantyCountries.Insert(0, fieldCountry);
                    }
                }
                foreach (string cc in warrantyCountries)
                {
                    // Contains tests the whole CSV string, so a code is skipped whenever its text
                    // already appears anywhere in it.
                    if (!CountriesCSV.Contains(cc))
                    {
                        CountriesCSV += CountriesCSV == string.Empty ? cc : ("," + cc);
                    }
                }
                foreach (string cc in cpCountries)
                {
                    if (!CountriesCSV.Contains(cc))
                    {
                        CountriesCSV += CountriesCSV == string.Empty ? cc : ("," + cc);
                    }
                }
                // Messages are parsed after and apart from the obligations; a bad message only
                // adds a line to ErrorText.
                foreach (XmlNode n in replyXml.SelectNodes("lnkServiceObligationMessages"))
                {
                    try
                    {
                        Messages.Add(new ObligationMessage(n));
                    }
                    catch (Exception e)
                    {
                        ErrorText += "Exception parsing messages: " + e.Message + "\r\n";
                    }
                }
            }
        }

        public OSInteraction(string clientId)
        {
            ErrorText = string.Empty;
            OSClientId = clientId;
        }

        /// <summary>
        /// Sends a single request for all products and returns the parsed replies. An empty result
        /// comes with ErrorText set here or by AWSUtil, while per-device parse problems sit in each
        /// OSReply. Replies follow the order of return elements in the response, not the input
        /// order, and a device absent from the response yields no entry.
        /// </summary>
        public List<OSReply> QueryOS(List<ProductInfo> products)
        {
            ErrorText = string.Empty;
            List<OSReply> retVal = new List<OSReply>();
            if (null == products || products.Count == 0)
            {
                ErrorText = "Number of products is 0";
                return retVal;
            }

            OSRequest r = new OSRequest();
            r.ClientId = OSClientId;
            r.Devices = products;

            // Only batches up to this count are posted; a larger one returns an empty list with
            // ErrorText set in the else branch.
            if (products.Count <= 11)
            {
                string request = SerializeUtil.Serialize<OSRequest>(r);
                // allow for 180 seconds for HPWC
                AWSUtil.Timeout = (OSClientId.Equals("HPWC") ? 180000 : 30000);
                string response = AWSUtil.WebPost(request, "GetOSResponse", out ErrorText);
                if (string.IsNullOrEmpty(response))
                {
                    // error text set by AWSUtil
                    return retVal;
                }
                GetOSResponse grsp = SerializeUtil.Deserialize<GetOSResponse>(response);
                // A fault list with any entry takes precedence over the payload, and only the
                // first fault's code and text are reported.
                if (null != grsp.FaultItemList && grsp.FaultItemList.Count > 0)
                {
                    ErrorText = "Fault response from AWS: " + grsp.FaultItemList[0].ReturnCode + "--" + grsp.FaultItemList[0].StatusText;
                    return retVal;
                }

                XmlDocument osResp = new XmlDocument();
                osResp.LoadXml(grsp.Response);

                // //return matches return elements at any depth; one lacking the nested product or
                // serial number node is skipped without an error.
                foreach (XmlNode n in osResp.SelectNodes("//return"))
                {
                    XmlNode pnNode = n.SelectSingleNode("lnkServiceObligationRequest/lnkServiceObligationProductObjectOfServiceIdentifier/hpProductNumber");
                    XmlNode snNode = n.SelectSingleNode("lnkServiceObligationRequest/lnkServiceObligationProductObjectOfServiceIdentifier/hpSerialNumber");
                    if (null != pnNode && null != snNode)
                    {
                        // error text is stored in the instance of the reply object
                        retVal.Add(new OSReply(snNode.InnerText, pnNode.InnerText, n));
                    }
                }
            }
            else
            {
                ErrorText = "Number of products must be less than or equal to 10";
            }

            return retVal;
        }
    }
}
