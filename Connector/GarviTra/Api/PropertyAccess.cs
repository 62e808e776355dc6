/*
 * Reads and writes account properties and mail rules for the signed-in account through one shared
 * instance. Initialize must run first: it stores the session id and the Authentication object,
 * whose Credential supplies the account email. Every method then builds an iq request carrying
 * that sid, posts it with Authentication.ResponseRequestFromApi, and reads the reply's elements in
 * the admin:iq:rpc namespace through the zaltavex prefix. A reply that fails to parse comes back
 * as an empty document, so lookups find nothing: most methods then return empty values or false,
 * while SetAccountProperty throws.
 */
using Zaltavex.GarviTra.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Xml;

namespace Zaltavex.GarviTra.Api
{
    /// <summary>
    /// The class is used for operations with account properties on server.
    /// It supplies methods for reading and writing account properties.
    /// </summary>
    public class PropertyAccess
    {
        /// <summary>
        /// Session id placed in the sid attribute of every request; it is static, so it is shared
        /// by all instances of the class, not only the singleton.
        /// </summary>
        private static string m_sid;
        /// <summary>
        /// Credential taken from m_auth by Initialize; its Email names the account in every
        /// request.
        /// </summary>
        private Credential m_credentials;
        /// <summary>
        /// Sends each request, so every other method needs Initialize to have set it or fails with
        /// NullReferenceException.
        /// </summary>
        private Authentication m_auth;

        /// <summary>
        /// Single shared instance, created by Nested on the first read of this property.
        /// </summary>
        public static PropertyAccess Instance { get { return Nested.instance; } }

        /// <summary>
        /// Initialize authenticated user for get properties methods.
        /// </summary>
        /// <param name="sid"></param>
        /// <param name="auth"></param>
        /// <returns></returns>
        public bool Initialize(string sid, Authentication auth)
        {
            // A null auth makes the Credential read throw; the catch rewraps that as
            // ArgumentException with the original message, so the method returns true or throws,
            // never false.
            try
            {
                m_sid = sid;
                m_auth = auth;
                m_credentials = m_auth.Credential;
                return true;
            }
            catch (Exception e)
            {
                throw new ArgumentException($"Unable to initialize Api Zaltavex Properties: {e.Message}");
            }
        }

        /// <summary>
        /// Get admintype of user
        /// </summary>
        /// <returns></returns>
        public string GetAccountType()
        {
            // MailAddress throws FormatException when the stored email is not a valid address; its
            // Host, the part after @, is sent as the domain while the full email is the name mask.
            MailAddress address = new MailAddress(m_credentials.Email);

            //Xml for get account information
           string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'><commandname>getaccountsinfolist</commandname><commandparams><domainstr>{1}</domainstr><filter><namemask>{2}</namemask></filter></commandparams></query></iq>", m_sid, SecurityElement.Escape(address.Host), SecurityElement.Escape(m_credentials.Email));

            //Get reponse from server
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // Reads the first admintype element anywhere in the reply; a missing one, as in an
            // empty document after a failed parse, gives an empty string.
            return xmlDoc.SelectSingleNode("//zaltavex:admintype", nsmgr)?.InnerText ?? string.Empty;
        }

        /// <summary>
        /// Get property property by parameter.
        /// </summary>
        /// <param name="property">Name of property</param>
        /// <param name="param">Parameter</param>
        /// <returns></returns>
        public string GetProperty(string property, string param)
        {
            string val = String.Empty;

            //Xml for get account information
            string xml = String.Format("<iq sid='{0}' type='get' format='application/xml'><query xmlns='admin:iq:rpc'><commandname>getmyproperties</commandname><commandparams><accountemail>{1}</accountemail><accountpropertylist><item><propname>{2}</propname></item></accountpropertylist><accountpropertyset>3</accountpropertyset></commandparams></query></iq>", m_sid, SecurityElement.Escape(m_credentials.Email), SecurityElement.Escape(property));

            //Get response from server
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // The returned property's class name decides how the value is read; ToLower makes the
            // comparison case-insensitive.
            string classname = xmlDoc.SelectSingleNode("//zaltavex:classname", nsmgr)?.InnerText;
            // When the response has no classname, for example after a failed request, the value is
            // read through param below.
            if (classname?.ToLower() == "tpropertystringlist")
            {
                string res = String.Empty;
                // Replaces the whole document with just the val element, so the item query below
                // only finds items inside the value.
                xmlDoc.LoadXml(xmlDoc.SelectSingleNode("//zaltavex:val", nsmgr).OuterXml);
                XmlNodeList vals = xmlDoc.SelectNodes("//zaltavex:item", nsmgr);

                // Joins every item with a trailing newline, so items a and b give a, newline, b,
                // newline; an empty list gives an empty string.
                for (int j = 0; j < vals.Count; j++)
                {
                    XmlNode node = vals[j];
                    res += node.InnerText + "\n";
                }

                return res;
            }

            // For any other class, returns the text of the first element whose local name is
            // param, or an empty string when there is none.
            return xmlDoc.SelectSingleNode("//zaltavex:" + param, nsmgr)?.InnerText ?? string.Empty;
        }


        /// <summary>
        /// Asks for one property and returns, for each name in param, the text of the first reply
        /// element with that name, or an empty string when absent; a repeated name rewrites the
        /// same entry and an empty list gives an empty dictionary. Unlike the other property reads
        /// it sends getaccountproperties with property set 0.
        /// </summary>
        public Dictionary<string, string> GetAccountProperty(string property, List<string> param)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            //Xml for get account information
            string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'><commandname>getaccountproperties</commandname><commandparams><accountemail>{1}</accountemail><accountpropertylist><item><propname>{2}</propname></item></accountpropertylist><accountpropertyset>0</accountpropertyset></commandparams></query></iq>",
                                       m_sid,                               //sessionId
                                       SecurityElement.Escape(m_credentials.Email),                 //email
                                       SecurityElement.Escape(property));                           //wanted property name

            //Get response from server
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            foreach (string key in param)
            {
                values[key] = xmlDoc.SelectSingleNode("//zaltavex:" + key, nsmgr)?.InnerText ?? string.Empty;
            }

            return values;
        }

        public Dictionary<string, string> GetAccountProperties(List<string> properties, string param)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();

            string xmlItems = String.Empty;
            // Builds one escaped item per requested name, so two names give two item elements; an
            // empty list sends an empty property list.
            foreach(string property in properties)
            {
                xmlItems += String.Format("<item><propname>{0}</propname></item>", SecurityElement.Escape(property));
            }
            //Xml for get account information
            string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'><commandname>getmyproperties</commandname><commandparams><accountemail>{1}</accountemail><accountpropertylist>{2}</accountpropertylist><accountpropertyset>3</accountpropertyset></commandparams></query></iq>",
                m_sid,                               //sessionId
                SecurityElement.Escape(m_credentials.Email),                 //email
                xmlItems);                           //wanted property name

            //Get response from server
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // The lists are matched by position: the i-th propname goes with the i-th classname,
            // while value nodes named param are taken in order through a separate counter j.
            XmlNodeList item = xmlDoc.SelectNodes("//zaltavex:" + param, nsmgr);
            XmlNodeList name = xmlDoc.SelectNodes("//zaltavex:propname", nsmgr);
            XmlNodeList type = xmlDoc.SelectNodes("//zaltavex:classname", nsmgr);
            int j = 0;
            for (int i = 0; i < name.Count; i++)
            {
                // A tpropertynovalue entry is treated as having no value node, so it maps to an
                // empty string and j does not advance; names A, B, C with classes string, novalue,
                // string give A from value node 0, B empty and C from value node 1.
                if (type[i].InnerText.ToString().ToLower() != "tpropertynovalue")
                {
                    XmlNode node = item[j];
                    // A name that appears again in the reply overwrites the earlier entry.
                    values[name[i].InnerText] = node.InnerText;
                    j++;
                }
                else
                {
                    values[name[i].InnerText] = "";
                }
            }

            return values;
        }

        /// <summary>
        /// Set user's property
        /// </summary>
        /// <param name="property">Name of property</param>
        /// <param name="value">Value of property</param>
        /// <returns></returns>
        public bool SetAccountProperty(string property, string value)
        {
            string val = String.Empty;

            //Xml for setting account information
            string xml = String.Format("<iq sid='{0}'><query xmlns='admin:iq:rpc'>" +
                                      "<commandname>setaccountproperties</commandname>" +
                                           "<commandparams>" +
                                                "<accountemail>{1}</accountemail>" +
                                                    "<propertyvaluelist>" +
                                                        "<item>" +
                                                            "<apiproperty><propname>{2}</propname></apiproperty>" +
                                                            "<propertyval>{3}</propertyval>" +
                                                            "<propertyright>{4}</propertyright>" +
                                                        "</item>" +
                                                    "</propertyvaluelist>" +
                                           "</commandparams>" +
                                      "</query></iq>", m_sid, SecurityElement.Escape(m_credentials.Email), SecurityElement.Escape(property), SecurityElement.Escape(value), 2);

            //Get response from server
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // Returns true only for result 1 and false for any other text; a reply with no result
            // element, including an empty document after a failed parse, throws
            // ZaltavexApiException.
            string result = xmlDoc.SelectSingleNode("//zaltavex:result", nsmgr)?.InnerText;
            if (result == null)
                throw new ZaltavexApiException("Property result not found in XML setaccountproperties");
            return result == "1";
        }

        /// <summary>
        /// Get rules of user. It load all rule id of rules from server to the final list
        /// </summary>
        /// <param name="values">Final list of id</param>
        /// <param name="offset">Offset in list</param>
        /// <param name="countInBatch">Count of rules for getting in one batch</param>
        /// <returns></returns>
        public List<string> GetRuleIds(ref List<string> values, int offset = 0, int countInBatch = 10)
        {
            //Xml for get list of rules id for user
            string xml = String.Format("<iq sid='{0}' format='application/xml'>" +
                                            "<query xmlns='admin:iq:rpc'>" +
                                                "<commandname>getrulesinfolist</commandname>" +
                                                "<commandparams>" +
                                                    "<who>{1}</who>" +
                                                    "<offset>{2}</offset>" +
                                                    "<count>{3}</count>" +
                                                "</commandparams>" +
                                                "</query></iq>",
                                            m_sid,          //SessionId
                                            SecurityElement.Escape(m_credentials.Email),    //UserName
                                            offset,         //Offset in the list
                                            countInBatch);  //Count of rules

            // Requests one batch of countInBatch rule ids starting at offset.
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            //Define NamespaceManager for parsing xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            //Get all ruleid nodes
            XmlNodeList nodeVal = xmlDoc.SelectNodes("//zaltavex:ruleid", nsmgr);

            // Appends to the caller's list without clearing it, so ids already in values stay
            // ahead of the new ones.
            for (int i = 0; i < nodeVal.Count; i++)
            {
                values.Add(nodeVal[i].InnerText);
            }

            //If there is more rules in list than initial count, reload this methid
            if (nodeVal.Count == countInBatch)
            {
                // A full batch means more may remain, so the next call starts after the ids just
                // read; 23 rules with batch 10 read offsets 0, 10 and 20 and stop on the batch of
                // 3, while exactly 20 rules take a third request that returns none.
                GetRuleIds(ref values, offset + nodeVal.Count, countInBatch);
            }

            // Returns the same list object the caller passed in.
            return values;
        }

        /// <summary>
        /// Loads one rule and returns its conditions and actions as lists of dictionaries keyed by
        /// element name, with the title and active flag passed back through the out parameters.
        /// </summary>
        public Dictionary<string, List<Dictionary<string, object>>> GetRuleItem(string id, out string title, out bool active)
        {
            Dictionary<string, List<Dictionary<string, object>>> values = new Dictionary<string, List<Dictionary<string, object>>>();
            // Both keys always exist, so callers get empty lists when the rule has no conditions
            // or actions.
            values["conditions"] = new List<Dictionary<string, object>>(); ;
            values["actions"] = new List<Dictionary<string, object>>(); ;
            title = String.Empty;
            active = true;

            //Xml for get rule information with ruleid
            string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'><commandname>getrule</commandname><commandparams><who>{1}</who><ruleid>{2}</ruleid></commandparams></query></iq>", m_sid, SecurityElement.Escape(m_credentials.Email), SecurityElement.Escape(id));

            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            //Define NamespaceManager for parsing xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            //Get title of rule and active atribute
            title = xmlDoc.SelectSingleNode("//zaltavex:title", nsmgr)?.InnerText ?? string.Empty;
            // Active is true only when the element text is exactly 1; a missing element makes it
            // false, replacing the default set above.
            active = xmlDoc.SelectSingleNode("//zaltavex:active", nsmgr)?.InnerText == "1" ? true : false;

            // Every conditions and actions element anywhere in the reply is processed, each as its
            // own block.
            XmlNodeList conditions = xmlDoc.SelectNodes("//zaltavex:conditions", nsmgr);
            XmlNodeList actions = xmlDoc.SelectNodes("//zaltavex:actions", nsmgr);

            for (int i = 0; i < conditions.Count; i++)
            {
                XmlDocument conditionsItems = new XmlDocument();
                // Wraps the block's children in a new root and reparses them, so the item search
                // below covers only this block.
                conditionsItems.LoadXml(string.Format("<conditions>{0}</conditions>", conditions[i].InnerXml));
                XmlNamespaceManager nsmgrCondition = new XmlNamespaceManager(conditionsItems.NameTable);
                nsmgrCondition.AddNamespace("zaltavex", "admin:iq:rpc");
                // The // search also finds items nested at any depth inside condition items, and
                // each becomes its own entry.
                XmlNodeList items = conditionsItems.SelectNodes("//zaltavex:item", nsmgrCondition);
                for (int j = 0; j < items.Count; j++)
                {
                    Dictionary<string, object> propValues = new Dictionary<string, object>();
                    foreach (XmlNode itemNode in items[j].ChildNodes)
                    {
                        // Maps each child's element name to its whole text; a repeated child name
                        // keeps the last value, and nested children are flattened into one text.
                        propValues[itemNode.Name] = itemNode.InnerText;
                    }

                    values["conditions"].Add(propValues);
                }
            }

            values["actions"].Clear();
            for (int i = 0; i < actions.Count; i++)
            {
                XmlDocument actionsItems = new XmlDocument();
                actionsItems.LoadXml(string.Format("<actions>{0}</actions>", actions[i].InnerXml));
                XmlNamespaceManager nsmgrAction = new XmlNamespaceManager(actionsItems.NameTable);
                nsmgrAction.AddNamespace("zaltavex", "admin:iq:rpc");
                XmlNodeList items = actionsItems.SelectNodes("//zaltavex:item", nsmgrAction);
                for (int j = 0; j < items.Count; j++)
                {
                    // Only items whose parent is the wrapper root named actions count as actions;
                    // deeper items, such as the header entries handled below, are skipped here.
                    if (items[j].ParentNode.Name == "actions")
                    {
                        Dictionary<string, object> propValues = new Dictionary<string, object>();

                        foreach (XmlNode itemNode in items[j].ChildNodes)
                        {
                            // A child whose previous sibling's text is TRuleEditHeaderAction holds
                            // a list of headers, which is parsed into a list of dictionaries
                            // instead of a string.
                            if (itemNode.PreviousSibling != null && itemNode.PreviousSibling.InnerText == "TRuleEditHeaderAction")
                            {
                                XmlDocument headerAction = new XmlDocument();
                                // Reparses that child on its own so the item search covers only
                                // its headers.
                                headerAction.LoadXml(itemNode.OuterXml);
                                XmlNamespaceManager nsmgrHeaderAction = new XmlNamespaceManager(headerAction.NameTable);
                                nsmgrHeaderAction.AddNamespace("zaltavex", "admin:iq:rpc");
                                XmlNodeList itemsHeaders = headerAction.SelectNodes("//zaltavex:item", nsmgrHeaderAction);
                                List<Dictionary<string, object>> headers = new List<Dictionary<string, object>>();
                                for (int k = 0; k < itemsHeaders.Count; k++)
                                {
                                    Dictionary<string, object> headerProps = new Dictionary<string, object>();
                                    foreach (XmlNode itemHeader in itemsHeaders[k].ChildNodes)
                                    { 
                                        // TrimEnd drops every trailing colon, so a value ending in
                                        // two colons loses both.
                                        headerProps[itemHeader.Name] = itemHeader.InnerText.TrimEnd(':');
                                    }
                                    headers.Add(headerProps);
                                }
                                propValues[itemNode.Name] = headers;
                            }
                            else
                            {
                                // Other children keep their whole text; a repeated name keeps the
                                // last.
                                propValues[itemNode.Name] = itemNode.InnerText;
                            }

                        }

                        values["actions"].Add(propValues);
                    }
                }
            }

            return values;
        }

        /// <summary>
        /// Delete rule by id
        /// </summary>
        /// <param name="id">Id of rule</param>
        /// <returns></returns>
        public bool DeleteRuleById(string id)
        {
            List<string> values = new List<string>();

            //Xml for get rule information from rule list
            string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'>" +
                                             "<commandname>deleterule</commandname>" +
                                                  "<commandparams>" +
                                                      "<who>{1}</who>" +
                                                      "<ruleid>{2}</ruleid>" +
                                                  "</commandparams></query></iq>", m_sid, SecurityElement.Escape(m_credentials.Email), SecurityElement.Escape(id));

            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            //Define NamespaceManager for parsing xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // True only for result 1; unlike SetAccountProperty, a missing result gives false
            // instead of throwing.
            string val = xmlDoc.SelectSingleNode("//zaltavex:result", nsmgr)?.InnerText;
            return val == "1";
        }

        /// <summary>
        /// Save rule to the server
        /// </summary>
        /// <param name="rule">Rule to the server</param>
        /// <returns></returns>
        public bool AddRule(string rule)
        {
            List<string> values = new List<string>();

            //Xml for get rule information from rule list
            string xml = String.Format("<iq sid='{0}' format='application/xml'><query xmlns='admin:iq:rpc'>" +
                                             "<commandname>addrule</commandname>" +
                                                  "<commandparams>" +
                                                      "<who>{1}</who>" +
                                                      "<rulesettings>{2}</rulesettings>" +
                                                  "</commandparams></query></iq>", m_sid, SecurityElement.Escape(m_credentials.Email), rule);

            // The rule text is inserted into rulesettings without escaping, so it must already be
            // a well-formed XML fragment; otherwise the request body is not valid XML.
            XmlDocument xmlDoc = m_auth.ResponseRequestFromApi(xml);

            //Define NamespaceManager for parsing xml
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
            nsmgr.AddNamespace("zaltavex", "admin:iq:rpc");

            // True only when the reply's result text is 1.
            string val = xmlDoc.SelectSingleNode("//zaltavex:result", nsmgr)?.InnerText;
            return val == "1";
        }

        /// <summary>
        /// The static constructor keeps the instance from being built before Nested is first used,
        /// so it is created on the first read of Instance.
        /// </summary>
        private class Nested { static Nested() { } internal static readonly PropertyAccess instance = new PropertyAccess(); }
    }
}
