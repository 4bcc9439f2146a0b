/*
 * Hosts objects whose WebMethod methods are reached over HTTP. RegisterSoapObject stores an object
 * and its reflected WSDL under a uri, then routes both uri and uri/WSDL to this server.
 * SoapRequest picks a mode from the query flags: JSON, an invoke answered with a SOAP or plain XML
 * reply, an HTML method list or form, or a SOAP envelope whose body elements name the methods to
 * call. Every mode finds the target object by the path before '?' and calls methods through
 * reflection, accepting only those marked with WebMethodAttribute. While a request runs, its
 * WebClientData sits in a thread-static field so the static session members can reach the caller's
 * session; outside a call, a per-thread session can be set instead.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.Web.Services.Description;
namespace DRARITEC.WebService {
    /// <summary>
    /// A simple SOAP server
    /// </summary>
    /// <remarks>
    /// ProcessSoapRequest() is used to process
    /// SOAP requests.
    /// </remarks>
    [Serializable]
    public class SoapServer : MarshalByRefObject
    {
    	/// <summary>
    	/// Per-thread request data. SoapRequest sets it before dispatching and clears it in a
    	/// finally block, so web methods running on that thread can reach the caller's session
    	/// through CurrentSession and GetSession, and InWebCall is true only during that window.
    	/// </summary>
    	[ThreadStatic]
    	static WebClientData client_data = null;
    	
        /// <summary>
        /// Serializers for response results, keyed by the result type's full name plus the method
        /// name (see GetTypeMappingSerializer). The field is static, so all server instances and
        /// threads share it.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, XmlSerializer> type_mapping_serializer_cache = new System.Collections.Concurrent.ConcurrentDictionary<string, XmlSerializer>();
        
        /// <summary>
        /// Registered service objects keyed by uri, which is the request path with everything from
        /// '?' removed.
        /// </summary>
        private Hashtable SOAPObjects = new Hashtable();
        /// <summary>
        /// WSDL descriptions keyed by the same uri as SOAPObjects; SoapWSDL reads them after
        /// stripping '/WSDL' from the path.
        /// </summary>
        private Hashtable WSDLObjects = new Hashtable();
        
        /// <summary>
        /// Shared by every registration: each Reflect call appends to its ServiceDescriptions
        /// collection, and PreRegisterSoapObject takes the last entry as the description of the
        /// type just reflected.
        /// </summary>
        private System.Web.Services.Description.ServiceDescriptionReflector ServiceDescriptionReflector = new System.Web.Services.Description.ServiceDescriptionReflector();

        public SoapServer(){}

        /// <summary>
        /// A null lease means the remoting lifetime never expires, so the server is not
        /// disconnected while proxies to it exist.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Keeps only the path part: '/svc?html&amp;x=1' gives '/svc', and a query with no '?'
        /// comes back whole.
        /// </summary>
        private string ExtractObjectUri(string query)
        {
            return query.Split('?')[0];
        }

        
        /// <summary>
        /// Looks up the exact uri; an unknown uri throws instead of returning null, so callers can
        /// use the result directly.
        /// </summary>
        private object GetRegisteredObject( string uri )
        {
            object obj = SOAPObjects[ uri ];
            if (obj == null)
            {
                throw new ExceptionFmt("Object uri {0} not found", uri);
            }
            return obj;
        }


        /// <summary>
        /// Serves the WSDL of a registered object. The request path '/svc/WSDL' maps to the key
        /// '/svc'; Replace removes every '/WSDL' in the path.
        /// </summary>
        public void SoapWSDL( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        {
            string obj_name;

            obj_name = ExtractObjectUri(client_data.Query).Replace("/WSDL", "");
            Log.Info("GetWSDL : {0}", obj_name);
            // Headers are sent first because the description is then written straight to
            // BaseStream.
            response.SendHeaders();
            (WSDLObjects[obj_name] as System.Web.Services.Description.ServiceDescription).Write( response.BaseStream );
        }

        /// <summary>
        /// Handler registered for every SOAP uri. The checks run in order and the first flag
        /// present wins, so a query with both 'json' and 'invoke' is handled as JSON. A request
        /// with no flag and no body gets the HTML methods list; only a body without flags is parsed
        /// as a SOAP envelope.
        /// </summary>
        public void SoapRequest( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        {
            try
            {
            	// Qualified with the class name because the parameter of the same name hides the
            	// thread-static field.
            	SoapServer.client_data = client_data;
            	try
            	{
		            if (parameters.IsPresent("json"))
		            {
		                JsonUtilities.HandleJsonWebRequest(parameters, response, client_data, ExecuteWebMethodRequest);
		            }
		            else if (parameters.IsPresent("invoke"))
		            {
		                ProcessHttpInvoke( parameters, response, client_data );
		            }
		            else if (parameters.IsPresent("invoke_xml"))
		            {
		                ProcessHttpInvokeXml( parameters, response, client_data );
		            }
		            else if (parameters.IsPresent("html_method"))
		            {
		                GenerateHtmlMethodForm( parameters, response, client_data );
		            }
		            else if (parameters.IsPresent("html") || client_data.Content == null)
		            {
		                GenerateHtmlMethodsList( parameters, response, client_data );
		            }
		            else
		            {
		                ProcessSoapRequest( client_data.Query.Split('?')[0], client_data.Content, response );
		            }
            	}
            	finally
            	{
            		// Cleared even when dispatch throws, so a later use of the same thread does
            		// not see this request's data.
            		SoapServer.client_data = null;
            	}
            }
            catch (Exception ex)
            {
            	// ProcessHttpInvoke and ProcessSoapRequest turn their own errors into fault
            	// envelopes before this point; whatever arrives here is logged and rethrown.
            	Log.Error("SoapRequest error: {0}", ex);
            	throw;
            }
        }
        
        private void ProcessHttpInvoke( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        { 
            try
            {
                response.AddHeader("Content-Type: text/html; charset=utf-8");
                response.AddHeader("Access-Control-Allow-Origin: *");
                // No POST handler is passed, so a parameter named by WebMethodPostContentAttribute
                // receives null on this path.
                object result = ExecuteWebMethodRequest(parameters, client_data, null);
                
                //output the response envelope
                using (XmlWriter xml_response_writer = HttpResponseStream.CreateResponseXmlWriter(response))
                {
                    WriteResponseEnvelope("http://tempuri.org/", parameters["method"], result, xml_response_writer);
                }
            }
            catch (Exception ex)
            {
                // method.Invoke wraps exceptions thrown by the web method in
                // TargetInvocationException; unwrapping puts the method's own error into the
                // fault.
                if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                using (XmlWriter xml_response_writer = HttpResponseStream.CreateResponseXmlWriter(response))
                {
                    WriteFaultEnvelope(ex, xml_response_writer);
                }
            }
        }
		
        /// <summary>
        /// Works like ProcessHttpInvoke but answers with the bare XML serialization of the result
        /// as plain text. A null result leaves the body empty, and an error writes only its message
        /// text.
        /// </summary>
        private void ProcessHttpInvokeXml( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        { 
            try
            {
                response.AddHeader("Content-Type: text/plain; charset=utf-8");
                object result = ExecuteWebMethodRequest(parameters, client_data, null);
                if (result != null)
                {
                    response.Write(XmlUtils.Serialize(result));
                }
            }
            catch (Exception ex)
            {
                response.Write(Log.GetExceptionMessage(ex));
            }
        }

        /// <summary>
        /// Converts the raw request body to the given parameter type. The JSON path supplies one
        /// through JsonUtilities; the invoke and HTML paths pass none.
        /// </summary>
        public delegate object WebMethodPostContentHandlerDelegate(string content, Type type);
        
        /// <summary>
        /// Shared by the JSON, invoke and HTML form paths. It finds the registered object from the
        /// path and the method named by the 'method' query value, builds each argument from query
        /// values or the request body, and returns what the method returns. Exceptions thrown
        /// inside the method arrive wrapped in TargetInvocationException.
        /// </summary>
        private object ExecuteWebMethodRequest(WebRequestParameters parameters, WebClientData client_data, WebMethodPostContentHandlerDelegate post_content_handler)
        {
            object obj = GetRegisteredObject( ExtractObjectUri(client_data.Query) );
            // Non-public instance methods are searched too, but the WebMethod check below must
            // still pass. GetMethod by name alone throws AmbiguousMatchException when the name is
            // overloaded.
            MethodInfo method = obj.GetType().GetMethod(
                parameters["method"],
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            );

            if (method == null)
            {
                throw new ExceptionFmt("Method {0} not found", parameters["method"]);
            }

            // With inherit set to true, the attribute on an overridden base method also counts.
            if (method.GetCustomAttributes(typeof(System.Web.Services.WebMethodAttribute), true).Length == 0)
            {
                throw new Exception("WebMethod attribute not defined");
            }

            //Get all parameters required by the method
            ParameterInfo[] arguments = method.GetParameters();
            object[] method_arguments = new object[arguments.Length];
            
            // allow one parameter to be fed with POST content
            string post_content_parameter = null;
            // At most one parameter is filled from the request body: the first
            // WebMethodPostContentAttribute returned names it.
            object [] attr = method.GetCustomAttributes(typeof(WebMethodPostContentAttribute), true);
            if (attr.Length > 0)
            {
            	post_content_parameter = (attr[0] as WebMethodPostContentAttribute).ParameterName;
            }
            for (int i = 0; i < method_arguments.Length; i++)
            {
            	string name = arguments[i].Name;
                // Without the attribute, post_content_parameter stays null and never equals a
                // parameter name, so every argument comes from the query.
                if (name == post_content_parameter)
                {
                    Type t = arguments[i].ParameterType;
                    try
                    {
                        if (post_content_handler == null)
                        {
                            Log.Warning("Skipping deserialization of POST content to type '{0}': no handler specified", t);
                            method_arguments[i] = null;
                        }
                        else
                        {
                            method_arguments[i] = post_content_handler(client_data.Content, t);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This exception is thrown outside the conversion catch below, so it
                        // reaches the caller as is rather than as MissingFieldException.
                        throw new ExceptionFmt("Error deserializing POST content to type '{0}': {1}", t.Name, ex);
                    }
                }
                else
                {
		            try
		            {
		                // Query values are strings. ChangeType is tried first, then a constructor
		                // taking one string: '42' for an int parameter converts directly, while a
		                // type with a (string) constructor is built from the text.
		                if (parameters.IsPresent(name))
		                {
		                    string parameter_val = parameters[name];
		
		                    try
		                    {
		                        method_arguments[i] = DRARITEC.Utils.ChangeType( parameter_val, arguments[i].ParameterType );
		                    }
		                    catch
		                    {
		                        method_arguments[i] = Activator.CreateInstance(arguments[i].ParameterType, new object[]{parameter_val});
		                    }
		                }
		                else
		                {
		                    // An absent value is allowed only where null fits: a missing 'int
		                    // count' fails, while a missing 'int? count' or 'string name' gets
		                    // null.
		                    if (arguments[i].ParameterType.IsValueType && Nullable.GetUnderlyingType(arguments[i].ParameterType) == null)
		                    {
		                        throw new Exception("Missing parameter value");
		                    }
		                    else
		                    {
		                        method_arguments[i] = null;
		                    }
		                }
		            } 
		            catch
		            {
		                // Every conversion or missing-value failure becomes MissingFieldException,
		                // which GenerateHtmlMethodForm treats as an unfilled form rather than an
		                // error.
		                throw new MissingFieldException(string.Format("Error converting parameter {0}", name));
		            }
                }
            }

            return method.Invoke(obj, method_arguments);
        }
        
        /// <summary>
        /// Writes an HTML page that links, in name order, to the form of each method carrying
        /// WebMethodAttribute; overloads sharing one name give one link each.
        /// </summary>
        private void GenerateHtmlMethodsList( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        {
            response.AddHeader("Content-Type: text/html; charset=utf-8");
            response.Write("<HTML>");
            object obj = GetRegisteredObject( ExtractObjectUri(client_data.Query) );
            
            response.Write("<TITLE>{0}</TITLE>", obj.GetType().Name);
            response.Write("<BODY>");
            response.Write("<h1>WebMethods for {0}</h1>", obj.GetType().Name);
            
            MethodInfo[] methods = obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            
            List<MethodInfo> web_methods = new List<MethodInfo>();
            web_methods.AddRange(methods);
            
            web_methods.Sort(delegate(MethodInfo a, MethodInfo b){
            	return a.Name.CompareTo(b.Name);
            });
            
            foreach (MethodInfo method in web_methods)
            {
                if (method.IsDefined(typeof(System.Web.Services.WebMethodAttribute), true))
                {
                    // Each link re-enters SoapRequest on the same path with html_method set, which
                    // leads to GenerateHtmlMethodForm.
                    response.Write("<a href={0}?html_method&method={1}>{1}</a><br>", client_data.Path, method.Name);
                }
            }
            response.Write("</BODY>");
            response.Write("</HTML>");
        }

        /// <summary>
        /// Calls the method first, then draws its form. When opened from the list, the query holds
        /// only the method name. A method with a required value-type parameter then fails with
        /// MissingFieldException and only the empty form is shown, while a method with no
        /// parameters, or with parameters that can all be null, runs at once. Submitting the form
        /// sends the entered values back through the same path.
        /// </summary>
        private void GenerateHtmlMethodForm( WebRequestParameters parameters, HttpResponseStream response, WebClientData client_data )
        {
            string result = "";
            try
            {
                object web_obj = ExecuteWebMethodRequest(parameters, client_data, null);
                if (web_obj == null)
                {
                    result = "No value returned.";
                }
                else
                {
                    // Turns the result's XML into visible text: angle brackets become entities,
                    // spaces become non-breaking and newlines become line breaks, so '<a>1</a>'
                    // shows literally inside the code block.
                    result = XmlUtils.Serialize(web_obj)
                                .Replace("<", "&lt;")
                                .Replace(">", "&gt;")
                                .Replace(" ", "&nbsp;")
                                .Replace("\n", "<br>");
                }
            }
            catch (MissingFieldException)
            {
                // if some parameters are missing, skip the request
            }
            catch (Exception ex)
            {
                result = string.Format("<p>Error: {0}</p>", System.Net.WebUtility.HtmlEncode(Log.GetExceptionMessage(ex)));
            }
            
            response.AddHeader("Content-Type: text/html; charset=utf-8");
            response.Write("<HTML>");
            object obj = GetRegisteredObject( ExtractObjectUri(client_data.Query) );
            MethodInfo method = obj.GetType().GetMethod(
                parameters["method"],
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            );

            // An unknown method name ends the page with whatever result holds, which here is the
            // 'not found' error text caught above.
            if (method == null)
            {
                response.Write("{0}</HTML>", result);
                return;
            }

            // The earlier call already failed for a method without the attribute, but that error
            // was only stored in result; this check stops a form from being drawn for such a
            // method.
            if (!method.IsDefined(typeof(System.Web.Services.WebMethodAttribute), true))
            {
                throw new Exception("WebMethod attribute not defined");
            }
            
            
            response.Write("<TITLE>{0}</TITLE>", method.Name);
            response.Write("<BODY>");
            response.Write("<h1>{0}/{1}</h1>", obj.GetType().Name, method.Name);
            response.Write("<p><a href=\"{0}?html\">Back to methods list</a></p>", client_data.Path);
            object [] descriptions = method.GetCustomAttributes(typeof(DescriptionAttribute), true);
            if (descriptions.Length > 0)
            {
            	response.Write("<b>Description:</b><br>");
            }
            foreach (DescriptionAttribute d in descriptions)
            {
            	response.Write("<p style=\"color:#e5eecc\">{0}</p>", d.Description);
            }
            // The form submits by GET to the same path. The hidden html_method and method fields
            // bring the next request back here, with the entered values as query parameters.
            response.Write("<form action=\"{0}\" method=\"get\">", client_data.Path);
            response.Write("<input type=\"hidden\" name=\"html_method\"/><input type=\"hidden\" name=\"method\" value=\"{0}\"/>", method.Name);

            ParameterInfo[] arguments = method.GetParameters();
            
            foreach (ParameterInfo p in arguments)
            {
                // One text box per parameter, named exactly like the parameter so
                // ExecuteWebMethodRequest finds its value by name.
                response.Write("<LABEL for=\"{0}\">{0}: </LABEL><INPUT type=\"text\" id=\"{0}\" name=\"{0}\"><BR>", p.Name);
            }
            
            response.Write("<INPUT type=\"submit\" value=\"Send\">");
            response.Write("</form>");
            response.Write("<code>");
            response.Write(result);
            response.Write("</code>");
            response.Write("</BODY>");
            response.Write("</HTML>");

        }

        private string SerializeSoapObject( object soap_object, string root_element )
        {
            System.IO.StringWriter strw = new System.IO.StringWriter();

            Type t = soap_object.GetType();
            SoapReflectionImporter importer = new SoapReflectionImporter();
            XmlTypeMapping m = importer.ImportTypeMapping(t);

            XmlSerializer srlz = new XmlSerializer(m);

            XmlTextWriter xml_writer = new XmlTextWriter(strw);
            xml_writer.Formatting = Formatting.Indented;

            xml_writer.WriteStartElement(root_element);
            srlz.Serialize(xml_writer, soap_object);
            xml_writer.WriteEndElement();
            return strw.ToString();
        }

        /// <summary>
        /// Registers a Soap object to a WebService
        /// </summary>
        /// <param name="web_service">The <see cref="WebService"/> object</param>
        /// <param name="uri">Soap uri</param>
        /// <param name="soap_object">Object that implements Web service</param>
        /// <remarks>
        /// The WSDL service description of 'soap_object' is generated
        /// and made available at the URL uri/WSDL
        /// </remarks>
        public void RegisterSoapObject( WebService web_service, string uri, object soap_object )
        {
            try
            {
                // The object and its WSDL are stored before either route is added, so the first
                // request to uri or uri/WSDL can find them.
                PreRegisterSoapObject(uri, soap_object);
                web_service.RegisterService( uri, new WebServiceDelegate( this.SoapRequest ) );
                web_service.RegisterService( uri + "/WSDL", new WebServiceDelegate( this.SoapWSDL ) );
            }
            catch (Exception ex)
            {
                throw new ExceptionFmt("Error while registering Soap service {0} : {1}", uri, ex);
            }
        }
        
        public void PreRegisterSoapObject( string uri, object soap_object )
        {
            try
            {
                SOAPObjects[uri] = soap_object;
                
                ServiceDescriptionReflector.Reflect( soap_object.GetType(), "http://127.0.0.1" + uri );
                // Reflect appends to the shared reflector's collection, so the last entry belongs
                // to the type reflected just now.
                WSDLObjects[uri] = ServiceDescriptionReflector.ServiceDescriptions[ServiceDescriptionReflector.ServiceDescriptions.Count-1];
            }
            catch (Exception ex)
            {
                throw new ExceptionFmt("Error while pre-registering Soap service {0} : {1}", uri, ex);
            }
            
        }
        
        /// <summary>
        /// Removes a Soap object previously registered
        /// </summary>
        /// <param name="web_service">The <see cref="WebService"/> object</param>
        /// <param name="uri">Soap uri</param>
        public void UnregisterSoapObject( WebService web_service, string uri )
        {
            try
            {
                // Drops the stored object and WSDL first, then both routes that RegisterSoapObject
                // added.
                PreUnregisterSoapObject(uri);
                web_service.UnregisterService(uri);
                web_service.UnregisterService(uri + "/WSDL");
            }
            catch (Exception ex)
            {
                throw new ExceptionFmt("Error while unregistering Soap service {0} : {1}", uri, ex);
            }
        }
        
        public void PreUnregisterSoapObject( string uri )
        {
            try
            {
                // Hashtable.Remove does nothing for an absent key, so unregistering an unknown uri
                // does not throw here.
                SOAPObjects.Remove(uri);
                WSDLObjects.Remove(uri);
            }
            catch (Exception ex)
            {
                throw new ExceptionFmt("Error while pre-unregistering Soap service {0} : {1}", uri, ex);
            }
        }
        
        /// <summary>
        /// Processes a SOAP envelope. Each element in Body is one call: its name gives the method
        /// and its child elements carry the arguments by parameter name. Each call writes its own
        /// response or fault envelope, so a body with two calls produces two envelopes in sequence.
        /// A failure inside a method yields a fault and moves on to the next element; a missing
        /// method or an argument error ends processing with a single fault from the outer catch.
        /// </summary>
        private void ProcessSoapRequest( string uri, string data, HttpResponseStream response )
        {
            try
            {
            	if (data == null)
            	{
            		throw new Exception("Unable to process soap request: no data passed in the request");
            	}
                // Whitespace and comments are dropped while reading, so Body.Any holds only the
                // call elements.
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                
                Envelope env = null;
	            using (StringReader strr = new StringReader(data))
	            using (XmlReader xml_reader = XmlReader.Create(strr, settings))
	            {
	               XmlSerializer srlz = new XmlSerializer(typeof(Envelope));
                   env = (Envelope)(srlz.Deserialize( xml_reader ));
	            }

                object obj_soap = GetRegisteredObject(uri);
                // One mapper instance serves every argument of every call in the envelope.
                Map mapper = new Map();

                foreach (XmlElement xml_elem in env.Body.Any)
                {
                    MethodInfo[] methods = obj_soap.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance );
                    MethodInfo soap_method = null;

                    // find the method with the element's name and the WebMethod attribute
                    foreach (MethodInfo m in methods)
                    {
                        // The element's Name must equal the method name exactly, and the method
                        // must carry WebMethodAttribute; the first method meeting both conditions
                        // is used.
                        if (m.Name != xml_elem.Name)
                        {
                            continue;
                        }

                        if (m.GetCustomAttributes(typeof(System.Web.Services.WebMethodAttribute), true).Length == 0)
                        {
                            continue;
                        }

                        soap_method = m;
                        break;
                    }

                    if (soap_method == null)
                    {
                        throw new ExceptionFmt("Method {0} not found or is not decorated with WebMethod attribute", xml_elem.Name);
                    }

                    WebService.AddLog("Invoke {0} on {1}", soap_method.Name, obj_soap.GetType().Name);
                    Log.Debug("[Soap] invoke {0} on {1}", soap_method.Name, obj_soap.GetType().Name);
                    //Get all parameters required by the method
                    ParameterInfo[] param_infos = soap_method.GetParameters();
                    object[] param_soap = new object[param_infos.Length];

                    for (int i = 0; i < param_soap.Length; i++)
                    {
                        try
                        {
                            Type param_type = param_infos[i].ParameterType;
                            // GetElementsByTagName searches all descendants, so the first element
                            // anywhere under the call with the parameter's name supplies the
                            // value.
                            XmlNode param_node = xml_elem.GetElementsByTagName(param_infos[i].Name)[0];

                            try
                            {
                                param_soap[i] = mapper.Deserialize( param_node, param_type );
                            }
                            catch (Exception ex)
                            {
                                // The constructor fallback applies only to nodes with at most one
                                // child, that is plain text such as <id>42</id>, which is passed
                                // to a constructor taking one string. Structured content rethrows
                                // the mapper's error.
                                if (param_node.ChildNodes.Count > 1)
                                {
                                    throw new ExceptionFmt("DRARITEC.Utils.Map error while deserializing type {0}: {1}", param_type.Name, ex);
                                }
                                try
                                {
                                    param_soap[i] = Activator.CreateInstance(param_type, new object[]{param_node.InnerText});
                                }
                                catch (Exception)
                                {
                                    throw new ExceptionFmt("DRARITEC.Utils.Map error while deserializing type {0}: {1} and no matching constructor found", param_type.Name, ex);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The full request text is logged before the error goes to the outer
                            // catch, which answers with a fault.
                            Log.Info("SOAP REQUEST:\n{0}\n\n", data);
                            throw new ExceptionFmt("Error converting parameter {0}\n{1}", param_infos[i].Name, ex);
                        }
                    }

                    try
                    {
                    	WebService.AddLogDebug("Invoke start {0}", soap_method.Name);
                        object result = soap_method.Invoke( obj_soap, param_soap );
                        WebService.AddLogDebug("Invoke completed {0}", soap_method.Name);
                        try
                        {
	                        using (XmlWriter xml_response_writer = HttpResponseStream.CreateResponseXmlWriter(response))
	                        {
	                            // The response element takes the call element's name and
	                            // namespace: a call <GetUser xmlns='urn:x'> is answered by
	                            // <GetUserResponse xmlns='urn:x'>.
	                            WriteResponseEnvelope(xml_elem.NamespaceURI, xml_elem.Name, result, xml_response_writer);
	                        }
                        }
                        catch (Exception ex)
                        {
                            // A serialization failure is wrapped here and then caught by the
                            // handler just below, which writes a fault.
                            throw new ExceptionFmt("Error serializing response for request {0}: {1}", soap_method.Name, ex);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is System.Reflection.TargetInvocationException && ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }
                        Log.Warning("Request {0} failed:{1}", soap_method.Name, ex);
                        using (XmlWriter xml_response_writer = HttpResponseStream.CreateResponseXmlWriter(response))
                        {
                            WriteFaultEnvelope( ex, xml_response_writer );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the inner exception when there is one, together with the exception type,
                // the raw request text and the stack trace.
                Log.Error("Error while processing soap RPC ({0}): {1}\n{2}\n Data:\n  {3}\n{4}", 
                          uri, 
                          ex.InnerException != null ? ex.InnerException : ex, 
                          ex.GetType().Name,
                          data,
                          ex.StackTrace);
                // A failure while writing the fault is only logged, so no error escapes
                // ProcessSoapRequest to SoapRequest.
                try
                {
                    using (XmlWriter xml_response_writer = HttpResponseStream.CreateResponseXmlWriter(response))
                    {
                        WriteFaultEnvelope( ex, xml_response_writer );
                    }
                }
                catch (Exception ex2)
                {
                    Log.Error("Unable to send fault envelope: {0}", ex2);
                }
            }
        }

        /// <summary>
        /// Writes a SOAP envelope holding NameResponse in the request's namespace. A non-null
        /// result is serialized separately into a string and inserted raw as NameResult: GetUser
        /// returning a User gives
        /// &lt;GetUserResponse&gt;&lt;GetUserResult&gt;…&lt;/GetUserResult&gt;&lt;/GetUserResponse&gt;.
        /// A null result leaves the response element empty.
        /// </summary>
        private void WriteResponseEnvelope(string name_space_uri, string name, object result, XmlWriter output)
        {
            //Construct the envelope
            output.WriteStartDocument();

            //Although there is potentialy some conflict with this namespace,
            //it is the only way to have the response deserialize correctly with
            //our inaccurate in-house XML<->SOAP dispatcher
            output.WriteStartElement("Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            output.WriteStartElement("Header");
            output.WriteEndElement();
            output.WriteStartElement("Body");
            output.WriteStartElement(name + "Response", name_space_uri);

            if (result != null)
            {
                //The serializer does not apply name_space_uri as the default namespace
                //when serializing results, so a serializer mapping the result element
                //name to 'name' is used.
                XmlSerializer srlz = GetTypeMappingSerializer(name, result);

                // The XML declaration is left out because the text is embedded inside the envelope
                // already being written.
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;

	            using (StringWriter stringWriter = new StringWriter())
				using (XmlWriter xmlTextWriter = XmlWriter.Create(stringWriter, settings))
	            {
	                // A prefix map with only an empty entry stops the serializer from adding its
	                // default xsi and xsd declarations to the result element.
	                XmlSerializerNamespaces xsn = new XmlSerializerNamespaces();
	                xsn.Add("", "");
	                srlz.Serialize( xmlTextWriter, result, xsn );
	                output.WriteRaw(stringWriter.ToString());
	            }

            }

            output.WriteEndElement();//WebMethodNameResponse
            output.WriteEndElement();//Body
            // WriteEndDocument closes every element still open, which here is the Envelope.
            output.WriteEndDocument();
            output.Flush();
        }

        /// <summary>
        /// Returns a serializer whose root element is name + 'Result', built once for each pair of
        /// result type and method name and kept in the shared cache. For example, a Ns.User
        /// returned by GetUser is cached under 'Ns.User_GetUser' with the root GetUserResult.
        /// </summary>
        private static XmlSerializer GetTypeMappingSerializer(string name, object result)
        {
            string type_name = result.GetType().FullName + '_' + name;
            if (type_mapping_serializer_cache.ContainsKey(type_name))
            {
                return type_mapping_serializer_cache[type_name];
            }
            else
            {
                string result_name = name + "Result";
            	// force ElementName at the type mapping level, not only
            	// using the XmlRoot attribute.
                XmlReflectionImporter importer = new XmlReflectionImporter(null, "");
                XmlTypeMapping type_mapping = importer.ImportTypeMapping(
                                                     result.GetType(),
                                                     new XmlRootAttribute(result_name),
                                                     "");
                if (type_mapping.ElementName != result_name)
                {
					// mono XmlTypeMapping does not provide API to change the root
					// element name and neither does .NET XmlSerializer API.
					// So we rely on reflection to access the internal (pun intended) UpdateRoot
					// method
					System.Reflection.MethodInfo update_method = typeof(XmlTypeMapping).GetMethod("UpdateRoot", BindingFlags.Instance | BindingFlags.NonPublic);
					if (update_method != null)
					{
						update_method.Invoke(type_mapping, new object[ ] { new XmlQualifiedName(result_name) } );
					}
					else
					{
						throw new Exception("Mono XmlSerializer API has changed");
					}
                }
                XmlSerializer ret_srlz = new XmlSerializer(type_mapping);
                // If two threads miss the cache at the same time, each builds a serializer and the
                // indexer keeps whichever is stored last.
                type_mapping_serializer_cache[type_name] = ret_srlz;
                return ret_srlz;
            }
        }

        /// <summary>
        /// Writes a SOAP fault for the exception returned by Log.GetInnerException. The faultcode
        /// is always InternalServiceFault; faultstring and detail/ExceptionDetail/Message carry the
        /// same message text, followed by the stack trace and the exception's full type name.
        /// </summary>
        private void WriteFaultEnvelope(Exception ex, XmlWriter output )
        {
            ex = Log.GetInnerException(ex);

            //Construct the envelope
            output.WriteStartDocument();
            output.WriteStartElement("Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
            output.WriteStartElement("Header");
            output.WriteEndElement();
            output.WriteStartElement("Body");
            output.WriteStartElement("Fault");

            output.WriteStartElement("faultcode");
            output.WriteString("InternalServiceFault");
            output.WriteEndElement();

            output.WriteStartElement("faultstring");
            output.WriteString(Log.GetExceptionMessage(ex));
            output.WriteEndElement();

            output.WriteStartElement("detail");
            output.WriteStartElement("ExceptionDetail");

            output.WriteStartElement("Message");
            output.WriteString(Log.GetExceptionMessage(ex));
            output.WriteEndElement();

            output.WriteStartElement("StackTrace");
            output.WriteString(ex.StackTrace);
            output.WriteEndElement();

            output.WriteStartElement("Type");
            output.WriteString(ex.GetType().FullName);
            output.WriteEndElement();

            // These five calls close ExceptionDetail, detail, Fault, Body and Envelope, in that
            // order.
            output.WriteEndElement();
            output.WriteEndElement();
            output.WriteEndElement();
            output.WriteEndElement();
            output.WriteEndElement();
            output.WriteEndDocument();
            output.Flush();
        }

        /// <summary>
        /// Lookup order: first the current HTTP call's session, then a session set on this thread
        /// with SetSession outside a call. With neither present, it throws.
        /// </summary>
        public static IWebSession CurrentSession
        {
        	get {
        		if (client_data != null)
        		{
                    return client_data.Session;
        		}
        		else if (local_session != null)
        		{
        			return local_session;
        		}
        		else
        		{
        			throw new Exception("Unable to retrieve session: no associated data");
        		}
        	}
        }
        
        /// <summary>
        /// Inside a web call the session is stored on the request data; otherwise it goes to the
        /// thread-static local_session, where only this thread sees it.
        /// </summary>
        public static void SetSession(IWebSession session)
        {
            if (client_data == null)
            {
                // outside of an HTTP call the session is kept for the current thread
                local_session = session;
            }
            else
            {
                client_data.SetSession(session as WebSession);
            }
        }
        
        /// <summary>
        /// Uses the same lookup order and the same failure as CurrentSession.
        /// </summary>
        public static IWebSession GetSession()
        {
            if (client_data == null && local_session == null)
            {
                throw new Exception("Unable to retrieve session: no associated data");
    		}
            if (client_data != null) {
                return client_data.Session;
            }
            return local_session;
        }
        
        public static bool InWebCall
        {
        	get {
        		return client_data != null;
        	}
        }
        
        /// <summary>
        /// True when either of the two sources that CurrentSession reads is present on this thread.
        /// </summary>
        public static bool SessionValid
        {
        	get {
        		return (client_data != null || local_session != null);
        	}
        }
        
        /// <summary>
        /// Thread-static like client_data, so a session set outside a web call is seen only by the
        /// thread that set it, and only when no web call is active on that thread.
        /// </summary>
        [ThreadStatic]
        static IWebSession local_session = null;
    }
}
