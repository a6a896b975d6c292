/*
 * Exposes a scanner over HTTP in two ways that share the same scan code. The first is a WCF-style
 * service with Begin/End operation pairs, which runs each scanner call on a new thread and hands
 * back the result through MIScanAsyncResult. The second is an HTTPS server subclass that picks the
 * operation by method name and calls the same service methods synchronously. Every operation goes
 * through the static HostService.scanner and returns an MIScanResponse, which is serialized to
 * JSON. That response starts as error "1000" and is overwritten with the scanner's own return code
 * and description once the scanner call returns.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using System.IO;
using MIScan_Csharp;
using System.ServiceModel.Channels;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace MIScanClient
{    
    /// <summary>
    /// Carries one operation's result from the worker thread started in a Begin method to the End
    /// method that reads it. Both values are written on the worker thread and read on another
    /// thread, so every access goes through one lock.
    /// </summary>
    public class MIScanAsyncResult<T> : IAsyncResult
    {
        private T result;
        /// <summary>
        /// One lock guards both result and isCompleted. A reader that sees IsCompleted true
        /// therefore also sees the Result written before it.
        /// </summary>
        private readonly Object accessLock = new Object();
        private bool isCompleted = false;

        public MIScanAsyncResult(Object asyncState)
        {
            this.AsyncState = asyncState;
        }

        public T Result
        {
            get
            {
                lock (this.accessLock)
                {
                    return this.result;
                }
            }
            set
            {
                lock (this.accessLock)
                {
                    this.result = value;
                }
            }
        }

        public bool IsCompleted
        {
            get
            {
                lock (this.accessLock)
                {
                    return this.isCompleted;
                }
            }
            set
            {
                lock (this.accessLock)
                {
                    this.isCompleted = value;
                }
            }
        }

        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Always false, because every Begin method does its work on a newly started thread and
        /// returns before that work ends.
        /// </summary>
        public bool CompletedSynchronously
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Holds the state object passed to the Begin method so the caller can get it back from the
        /// IAsyncResult. It is set only in the constructor.
        /// </summary>
        public object AsyncState
        {
            get;
            private set;
        }
    }

    /// <summary>
    /// JSON body of a POST request. Capture reads TimeOut from it, and GetImage reads ImgFormat.
    /// With EmitDefaultValue false, members at their type default (0, null) are left out when it is
    /// written.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "MIScanRequest")]
    public class MIScanRequest
    {
        /// <summary>
        /// Capture multiplies this by 1000 before passing it to the scanner. The default of 10
        /// therefore becomes 10000.
        /// </summary>
        private int _TimeOut = 10;
        private string _NoOfFinger = "0";
        private int _Quality = 85;
        private int _QualityL = 55;
        private string _BioType = "FMR";
        private string _ProbTemplate;
        private string _GalleryTemplate;
        private string _Key = "";
        private int _ImgFormat = 0;
        private Biometric[] _Biometrics = null;

        // The serializer runs no field initialisers, so a request that leaves a field out gets
        // these same defaults here.
        [System.Runtime.Serialization.OnDeserializing]
        private void SetDefaults(System.Runtime.Serialization.StreamingContext context)
        {
            // ImgFormat and Biometrics are not reset here. Their type defaults (0 and null)
            // already match their initialisers.
            _TimeOut = 10;
            _NoOfFinger = "0";
            _Quality = 85;
            _QualityL = 55;
            _BioType = "FMR";
            _Key = "";
        }

        /// <summary>
        /// Timeout in seconds. A request with "TimeOut": 5 gives the scanner 5000.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int TimeOut
        {
            get
            {
                return _TimeOut;
            }
            set
            {
                _TimeOut = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string NoOfFinger
        {
            get
            {
                return _NoOfFinger;
            }
            set
            {
                _NoOfFinger = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int QualityL
        {
            get
            {
                return _QualityL;
            }
            set
            {
                _QualityL = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int Quality
        {
            get
            {
                return _Quality;
            }
            set
            {
                _Quality = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ProbTemplate
        {
            get
            {
                return _ProbTemplate;
            }
            set
            {
                _ProbTemplate = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string GalleryTemplate
        {
            get
            {
                return _GalleryTemplate;
            }
            set
            {
                _GalleryTemplate = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string BioType
        {
            get
            {
                return _BioType;
            }
            set
            {
                _BioType = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public Biometric[] Biometrics
        {
            get
            {
                return _Biometrics;
            }
            set
            {
                _Biometrics = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string Key
        {
            get
            {
                return _Key;
            }
            set
            {
                _Key = value;
            }
        }

        /// <summary>
        /// Passed straight to scanner.GetImage as its first argument, with no checking here. Its
        /// default is 0.
        /// </summary>
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int ImgFormat
        {
            get
            {
                return _ImgFormat;
            }
            set
            {
                _ImgFormat = value;
            }
        }
    }

    /// <summary>
    /// Result of every operation. Because EmitDefaultValue is false, any int or double that is 0, a
    /// false Status and any null string are left out of the JSON. A client must treat a missing
    /// member as that default; for example, no "Status" key means false.
    /// </summary>
    [System.Runtime.Serialization.DataContract(Name = "MIScanResponse")]
    public class MIScanResponse
    {
        /// <summary>
        /// These start as empty strings, not null, so they are still written to JSON even when
        /// nothing sets them.
        /// </summary>
        private string _ErrorCode = "";
        private string _ErrorDescription = "";

        private bool _Status = false;

        private int _Quality = 0;
        private int _Nfiq = 0;

        private string _RawData = null;
        private string _BitmapData = null;

        private string _IsoTemplate = null;
        private string _AnsiTemplate = null;

        private double _InWidth = 0;
        private double _InHeight = 0;
        private double _InArea = 0;
        private double _Resolution = 0;
        private int _GrayScale = 0;
        private int _Bpp = 0;
        private double _WSQCompressRatio = 0;
        /// <summary>
        /// Internal, unlike the other fields. Code elsewhere in the assembly can set it without
        /// going through the property.
        /// </summary>
        internal string _WSQInfo = "";
        private string _IsoImage = null;
        private string _WsqImage = null;
        private DeviceInfo1 _DeviceInfo1 = null;
        private string _ImgData = null;
        
        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int Quality
        {
            get
            {
                return _Quality;
            }
            set
            {
                _Quality = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int Nfiq
        {
            get
            {
                return _Nfiq;
            }
            set
            {
                _Nfiq = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string RawData
        {
            get
            {
                return _RawData;
            }
            set
            {
                _RawData = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string BitmapData
        {
            get
            {
                return _BitmapData;
            }
            set
            {
                _BitmapData = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string IsoTemplate
        {
            get
            {
                return _IsoTemplate;
            }
            set
            {
                _IsoTemplate = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string AnsiTemplate
        {
            get
            {
                return _AnsiTemplate;
            }
            set
            {
                _AnsiTemplate = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string IsoImage
        {
            get
            {
                return _IsoImage;
            }
            set
            {
                _IsoImage = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string WsqImage
        {
            get
            {
                return _WsqImage;
            }
            set
            {
                _WsqImage = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ErrorCode
        {
            get
            {
                return _ErrorCode;
            }
            set
            {
                _ErrorCode = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ErrorDescription
        {
            get
            {
                return _ErrorDescription;
            }
            set
            {
                _ErrorDescription = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public bool Status
        {
            get
            {
                return _Status;
            }
            set
            {
                _Status = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public DeviceInfo1 DeviceInfo1
        {
            get
            {
                return _DeviceInfo1;
            }
            set
            {
                _DeviceInfo1 = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public double InWidth
        {
            get
            {
                return _InWidth;
            }
            set
            {
                _InWidth = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public double InHeight
        {
            get
            {
                return _InHeight;
            }
            set
            {
                _InHeight = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public double InArea
        {
            get
            {
                return _InArea;
            }
            set
            {
                _InArea = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public double Resolution
        {
            get
            {
                return _Resolution;
            }
            set
            {
                _Resolution = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int GrayScale
        {
            get
            {
                return _GrayScale;
            }
            set
            {
                _GrayScale = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public int Bpp
        {
            get
            {
                return _Bpp;
            }
            set
            {
                _Bpp = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public double WSQCompressRatio
        {
            get
            {
                return _WSQCompressRatio;
            }
            set
            {
                _WSQCompressRatio = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string WSQInfo
        {
            get
            {
                return _WSQInfo;
            }
            set
            {
                _WSQInfo = value;
            }
        }

        [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
        public string ImgData
        {
            get
            {
                return _ImgData;
            }
            set
            {
                _ImgData = value;
            }
        }        
    }
     
    /// <summary>
    /// InstanceContextMode.Single makes one service object handle every WCF call.
    /// MaxItemsInObjectGraph at Int32.MaxValue lifts the serializer's object count limit for large
    /// base64 image strings.
    /// </summary>
    [AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single, MaxItemsInObjectGraph = Int32.MaxValue)]
    public class MIScanService : IMIScanService
    {
        private OutgoingWebResponseContext response;

        /// <summary>
        /// Adds CORS headers to the current WCF reply. It is called from each End method, so the
        /// real response carries them as well as the preflight reply.
        /// </summary>
        public void GetOptions()
        {
            string origin = WebOperationContext.Current.IncomingRequest.Headers["Origin"];
            // The origin is echoed back only if it is in SvcMethods.AllowedOrigins. For any other
            // origin, no Allow-Origin header is added, and a browser will block the page from
            // reading the response.
            if (SvcMethods.AllowedOrigins.Contains(origin))
            {
                WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Origin", origin);
            }
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
            // Allows the browser to cache the preflight result for the largest int number of
            // seconds.
            WebOperationContext.Current.OutgoingResponse.Headers.Add("Access-Control-Max-Age", Int32.MaxValue.ToString());            
        }

        /// <summary>
        /// Starts info() on a new thread and returns at once. WCF calls EndInfo from the callback
        /// to get the response.
        /// </summary>
        public IAsyncResult BeginInfo(AsyncCallback callback, object asyncState)
        {
            // WebOperationContext.Current exists only on the request thread, so it is read here
            // before the worker thread starts.
            response = WebOperationContext.Current.OutgoingResponse;
            var asyncResult = new MIScanAsyncResult<MIScanResponse>(asyncState);
            var thread = new System.Threading.Thread(delegate()
            {
                // Result is set before IsCompleted, and both are set before the callback. The
                // callback leads to EndInfo, which reads Result, so changing this order could make
                // End return null.
                asyncResult.Result = this.info();
                asyncResult.IsCompleted = true;
                callback(asyncResult);
            });
            thread.Start();
            return asyncResult;
        }

        /// <summary>
        /// The cast throws InvalidCastException if WCF passes any IAsyncResult other than the one
        /// made in BeginInfo.
        /// </summary>
        public MIScanResponse EndInfo(IAsyncResult asyncResult)
        {
            GetOptions();
            return ((MIScanAsyncResult<MIScanResponse>)asyncResult).Result; 
        }

        /// <summary>
        /// Same thread-and-callback pattern as BeginInfo, but passes the request body on to info().
        /// </summary>
        public IAsyncResult BeginKeyInfo(MIScanRequest req, AsyncCallback callback, object asyncState)
        {
            response = WebOperationContext.Current.OutgoingResponse;
            var asyncResult = new MIScanAsyncResult<MIScanResponse>(asyncState);
            var thread = new System.Threading.Thread(delegate ()
            {
                asyncResult.Result = this.info(req);
                asyncResult.IsCompleted = true;
                callback(asyncResult);
            });
            thread.Start();
            return asyncResult;
        }

        public MIScanResponse EndKeyInfo(IAsyncResult asyncResult)
        {
            GetOptions();
            return ((MIScanAsyncResult<MIScanResponse>)asyncResult).Result;
        }

        /// <summary>
        /// Initialises the scanner and, on success, reports the device and host details. It is
        /// called with no request from BeginInfo and from both HTTP handlers, and with a request
        /// from BeginKeyInfo.
        /// </summary>
        public MIScanResponse info(MIScanRequest req = null)
        {
            MIScanResponse res = new MIScanResponse();
            // These values remain only if an exception is thrown before the scanner's result is
            // copied in. In that case the exception is logged and the client gets "1000".
            res.ErrorCode = "1000";
            res.ErrorDescription = "Internal server error";

            try
            {
                int ret = -1;

                // errDesc is given the scanner's stored unhandled-exception text first. Because it
                // is passed by ref, Init can either replace that text or leave it as is.
                string errDesc = HostService.scanner.UnhandledException;
                if(req != null && req.Key != null && req.Key.Length > 0)
                {
                }
                else
                {
                    // Runs when there is no request or its Key is null or empty. The GET and POST
                    // info handlers always take this path.
                    ret = HostService.scanner.Init(ref errDesc, "");
                }
               
                // The scanner's int code becomes the string ErrorCode. For example, 0 gives "0",
                // and only that value fills DeviceInfo1 below.
                res.ErrorCode = ret.ToString();
                res.ErrorDescription = errDesc;

                if (ret == 0)
                {
                    res.DeviceInfo1 = new DeviceInfo1();
                    res.DeviceInfo1.SerialNo = HostService.scanner.deviceInfo.SerialNo;
                    res.DeviceInfo1.Make = HostService.scanner.deviceInfo.Make;
                    res.DeviceInfo1.Model = HostService.scanner.deviceInfo.Model;
                    res.DeviceInfo1.Width = HostService.scanner.deviceInfo.Width;
                    res.DeviceInfo1.Height = HostService.scanner.deviceInfo.Height;
                    // Scanner make, model and size come from scanner.deviceInfo. The MAC, IP,
                    // system ID and public IP come from HostService.
                    res.DeviceInfo1.LocalMac = HostService.GetMacAddress();
                    res.DeviceInfo1.LocalIP = HostService.GetIPAddress();
                    res.DeviceInfo1.SystemID = HostService.GetSystemID();
                    res.DeviceInfo1.PublicIP = HostService.PublicIP;
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("MIScanService.info.ex:" + ex.ToString());
            }
            return res;
        }

        /// <summary>
        /// Same thread-and-callback pattern as BeginInfo, with Capture doing the work.
        /// </summary>
        public IAsyncResult BeginCapture(MIScanRequest req, AsyncCallback callback, object asyncState)
        {
            response = WebOperationContext.Current.OutgoingResponse;
            var asyncResult = new MIScanAsyncResult<MIScanResponse>(asyncState);
            var thread = new System.Threading.Thread(delegate ()
            {
                asyncResult.Result = this.Capture(req);
                asyncResult.IsCompleted = true;
                callback(asyncResult);
            });
            thread.Start();
            return asyncResult;
        }

        public MIScanResponse EndCapture(IAsyncResult asyncResult)
        {
            GetOptions();
            return ((MIScanAsyncResult<MIScanResponse>)asyncResult).Result;
        }

        /// <summary>
        /// Runs one capture on the scanner and returns the bitmap as base64 along with its quality
        /// score. A null request throws on req.TimeOut inside the try, so the client gets the
        /// "1000" response.
        /// </summary>
        public MIScanResponse Capture(MIScanRequest req)
        {
            MIScanResponse res = new MIScanResponse();
            res.ErrorCode = "1000";
            res.ErrorDescription = "Internal server error";

            try
            {
                string errDesc = "";
                byte[] rawBigBMP = null;
                int quality = 0;

                // Passed as CaptureIrisData's first argument. Here it is always false.
                bool returnRaw = false;

                // The timeout is converted from seconds to milliseconds. rawBigBMP and quality are
                // filled through ref parameters.
                int ret = HostService.scanner.CaptureIrisData(returnRaw, req.TimeOut * 1000, ref errDesc, ref rawBigBMP, ref quality);

                res.ErrorCode = ret.ToString();
                res.ErrorDescription = errDesc;

                if (ret == 0)
                {

                    // BitmapData and Quality are set only when ret is 0. Any other code leaves
                    // them null and 0, so both are left out of the JSON.
                    res.BitmapData = HostService.scanner.BytesToBase64EncodedString(rawBigBMP);
                    res.Quality = quality;
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("MIScanService.Capture.ex:" + ex.ToString());
            }
            return res;
        }

        public IAsyncResult BeginGetImage(MIScanRequest req, AsyncCallback callback, object asyncState)
        {
            response = WebOperationContext.Current.OutgoingResponse;
            var asyncResult = new MIScanAsyncResult<MIScanResponse>(asyncState);
            var thread = new System.Threading.Thread(delegate ()
            {
                asyncResult.Result = this.GetImage(req);
                asyncResult.IsCompleted = true;
                callback(asyncResult);
            });
            thread.Start();
            return asyncResult;
        }

        public MIScanResponse EndGetImage(IAsyncResult asyncResult)
        {
            GetOptions();
            return ((MIScanAsyncResult<MIScanResponse>)asyncResult).Result;
        }

        /// <summary>
        /// Gets an image from the scanner in the format set by req.ImgFormat and returns it
        /// base64-encoded in ImgData.
        /// </summary>
        public MIScanResponse GetImage(MIScanRequest req)
        {
            MIScanResponse res = new MIScanResponse();
            res.ErrorCode = "1000";
            res.ErrorDescription = "Internal server error";
            string errDesc = "";
            byte[] image = null;
            try
            {
                int ret = HostService.scanner.GetImage(req.ImgFormat, out image, ref errDesc);
                res.ErrorCode = ret.ToString();
                res.ErrorDescription = errDesc;
                if (ret == 0)
                {
                    // A 0 return with a null image still counts as success. ImgData then stays
                    // null and is left out of the response.
                    if (image != null)
                        res.ImgData = HostService.scanner.BytesToBase64EncodedString(image);
                }
            }
            catch (Exception ex)
            {
                HostService.WriteLog("BriratecEnrollService.GetImage.ex:" + ex.ToString());
            }
            finally
            {
                // Drops the local reference to the image bytes when the method leaves, whether it
                // returns normally or after an exception.
                image = null;
            }
            return res;
        }

        /// <summary>
        /// Follows the same pattern as info(): it starts from "1000", seeds errDesc with the
        /// unhandled-exception text, and copies in the scanner's code and description.
        /// </summary>
        public MIScanResponse Uninit()
        {
            MIScanResponse res = new MIScanResponse();
            res.ErrorCode = "1000";
            res.ErrorDescription = "Internal server error";

            try
            {
                int ret = -1;

                string errDesc = HostService.scanner.UnhandledException;
                ret = HostService.scanner.Uninit(ref errDesc);

                res.ErrorCode = ret.ToString();
                res.ErrorDescription = errDesc;
            }
            catch (Exception ex)
            {
                HostService.WriteLog("MIScanService.UnInit.ex:" + ex.ToString());
            }
            return res;
        }

        /// <summary>
        /// Matches the name case-insensitively. For example, "fmr" and "FMR" parse the same. An
        /// unknown name makes Enum.Parse throw ArgumentException.
        /// </summary>
        T ParseEnum<T>(string value)
        {
            return (T)Enum.Parse(typeof(T), value, true);
        }

        /// <summary>
        /// Each lookup may throw in a host that lacks it, and each failure is swallowed. If both
        /// succeed, the Forms startup path overwrites the MapPath result.
        /// </summary>
        private string GetApplicationDirPath()
        {
            string path = "";
            try
            {
                path = System.Web.HttpContext.Current.Server.MapPath("~/bin");
            }
            catch
            {
            }

            try
            {
                path = System.Windows.Forms.Application.StartupPath;
            }
            catch
            {

            }

            // A non-empty path always ends with "/". For example, "C:\app" becomes "C:\app/". An
            // empty path is returned unchanged.
            if (path.Trim().Length > 0)
            {
                if (!path.EndsWith("/"))
                {
                    path = path + "/";
                }
            }
            return path;
        }
    }

    /// <summary>
    /// Serves the same operations over the HttpsServer base class, choosing a route by comparing
    /// the method string with the SvcMethods constants.
    /// </summary>
    public class ClientHttpsServer : HttpsServer
    {
        public ClientHttpsServer() { }
        /// <summary>
        /// GET serves only the landing page and info. Any other method gets a 404.
        /// </summary>
        public override void handleGETRequest(HttpsProcessor p, string method)
        {
            try
            {                
                MIScanResponse respData = new MIScanResponse();
                // Each request gets a new service object, but the scanner it uses is the shared
                // static HostService.scanner.
                MIScanService service = new MIScanService();
                if (method == SvcMethods.landing)
                {
                    p.WriteLandingResponse();
                }
                else if (method == SvcMethods.info)
                {
                    respData = service.info();
                    // The response is written to a MemoryStream as JSON and decoded as UTF-8 so it
                    // can be sent as a string.
                    DataContractJsonSerializer respSerializer = new DataContractJsonSerializer(typeof(MIScanResponse));
                    MemoryStream msRespBody = new MemoryStream();
                    respSerializer.WriteObject(msRespBody, respData);
                    string resultRespString = Encoding.UTF8.GetString(msRespBody.ToArray());
                    p.WriteSuccessResponse(resultRespString, "application/json; charset=utf-8");
                }
                else
                {
                    p.Write404Response();
                }
            }
            catch (Exception ex)
            {
                // A failure while handling the request is answered with a 404 and then logged. If
                // writing the 404 throws as well, that second exception leaves this method and
                // nothing is logged.
                p.Write404Response();
                HostService.WriteLog("GET: " + ex.ToString());
            }
        }

        /// <summary>
        /// POST routes info, capture and getimage. For all three, the JSON reply is built the same
        /// way after the if-chain.
        /// </summary>
        public override void handlePOSTRequest(HttpsProcessor p, Stream inputData, string method)
        {
            try
            {
                DataContractJsonSerializer reqSerializer = new DataContractJsonSerializer(typeof(MIScanRequest));
                MIScanResponse respData = new MIScanResponse();
                MIScanService service = new MIScanService();                

                if (method == SvcMethods.info)
                {
                    // info ignores the request body, even if one is sent.
                    respData = service.info();                    
                }
                else if (method == SvcMethods.capture)
                {
                    // A body that is not valid JSON makes ReadObject throw. The catch below then
                    // logs it and answers with 405.
                    MIScanRequest reqData = (MIScanRequest)reqSerializer.ReadObject(inputData);
                    if (reqData != null)
                    {
                        respData = service.Capture(reqData);
                    }
                    else
                    {
                        // A body that deserializes to null, such as a literal null, gets a 405 and
                        // no JSON reply.
                        p.Write405Response();
                        return;
                    }
                }
                else if (method == SvcMethods.getimage)
                {
                    MIScanRequest reqData = (MIScanRequest)reqSerializer.ReadObject(inputData);
                    if (reqData != null)
                    {
                        respData = service.GetImage(reqData);
                    }
                    else
                    {
                        p.Write405Response();
                        return;
                    }
                }
                else
                {
                    // An unknown method returns early with a 404 and reads no body.
                    p.Write404Response();
                    return;
                }

                // The variable is reused to hold a serializer for the response type, because the
                // request serializer cannot write an MIScanResponse.
                reqSerializer = new DataContractJsonSerializer(typeof(MIScanResponse));

                MemoryStream msRespBody = new MemoryStream();
                reqSerializer.WriteObject(msRespBody, respData);
                string resultRespString = Encoding.UTF8.GetString(msRespBody.ToArray());

                p.WriteSuccessResponse(resultRespString, "application/json; charset=utf-8");
            }
            catch (Exception ex)
            {
                // Every exception in POST handling, including errors inside the response writers,
                // is logged first and then answered with 405.
                HostService.WriteLog("POST: " + ex.ToString());
                p.Write405Response();
            }
        }

        /// <summary>
        /// Methods other than GET, POST and preflight are answered with 405. A failure while
        /// writing that reply is only logged.
        /// </summary>
        public override void handleOtherRequest(HttpsProcessor p)
        {
            try
            {                
                p.Write405Response();
            }
            catch (Exception ex)
            {
                HostService.WriteLog("OtherReq: " + ex.ToString());
            }
        }

        /// <summary>
        /// When status is true, the url is logged. When it is false, the info text is logged
        /// instead.
        /// </summary>
        public override void ServerStatus(bool status, string url, string info)
        {
            if (status == true)
            {
                HostService.WriteLog("ServerStatus: " + url);
            }
            else
            {
                HostService.WriteLog("ServerStatus: " + info);
            }
        }

        /// <summary>
        /// The preflight reply is built by HttpsProcessor.WritePreFlightResponse. Any exception is
        /// logged and not rethrown.
        /// </summary>
        public override void handlePreFlightRequest(HttpsProcessor p)
        {
            try
            {
                p.WritePreFlightResponse();
            }
            catch (Exception ex)
            {
                HostService.WriteLog("PreReq: " + ex.ToString());
            }
        }
    }
}
