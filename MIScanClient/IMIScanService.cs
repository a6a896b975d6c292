/*
 * Declares an HTTP/JSON service contract for WCF without sessions, with four asynchronous
 * operations (info, keyinfo, capture and getimage) that each return an MIScanResponse, plus one
 * catch-all operation. The POST operations take an MIScanRequest body.
 */
using System.ServiceModel;
using System.ServiceModel.Web;

namespace MIScanClient
{
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IMIScanService
	{
		/// <summary>
		/// The "*" template and verb match any request that no more specific template takes; a void
		/// return sends no body.
		/// </summary>
		[OperationContract(Name = "GetOption", AsyncPattern = false)]
		[WebInvoke(UriTemplate = "*", Method = "*")]
		void GetOptions();

		/// <summary>
		/// With AsyncPattern true, WCF pairs each Begin method with the End method of the same
		/// suffix, so both form one operation.
		/// </summary>
		[OperationContract(Name = "Info", AsyncPattern = true)]
		[WebInvoke(Method = "GET",
			RequestFormat = WebMessageFormat.Json,
			ResponseFormat = WebMessageFormat.Json,
			UriTemplate = "/info")]
		System.IAsyncResult BeginInfo(System.AsyncCallback callback, object asyncState);
		MIScanResponse EndInfo(System.IAsyncResult asyncResult);

		/// <summary>
		/// With the default bare body style, the JSON body itself deserializes into MIScanRequest.
		/// </summary>
		[OperationContract(Name = "KeyInfo", AsyncPattern = true)]
		[WebInvoke(UriTemplate = "/keyinfo", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		System.IAsyncResult BeginKeyInfo(MIScanRequest req, System.AsyncCallback callback, object asyncState);
		MIScanResponse EndKeyInfo(System.IAsyncResult asyncResult);

		[OperationContract(Name = "Capture", AsyncPattern = true)]
		[WebInvoke(UriTemplate = "/capture", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		System.IAsyncResult BeginCapture(MIScanRequest req, System.AsyncCallback callback, object asyncState);
		MIScanResponse EndCapture(System.IAsyncResult asyncResult);

		[OperationContract(Name = "GetImage", AsyncPattern = true)]
		[WebInvoke(UriTemplate = "/getimage", Method = "POST", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json)]
		System.IAsyncResult BeginGetImage(MIScanRequest req, System.AsyncCallback callback, object asyncState);
		MIScanResponse EndGetImage(System.IAsyncResult asyncResult);
	}
}
