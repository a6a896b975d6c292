/*
 * Turns requests that HttpProcessor has already parsed into scanner actions and HTTP answers. GET
 * serves the landing page. POST sends four fixed paths to a new MIScanService and returns its
 * MIScanResponse as UTF-8 JSON. Handlers reply only through the processor's Write* methods, which
 * close the output writer. An exception in the GET or POST handler is logged through HostService
 * and answered with 404 or 405.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MIScanClient
{
    public class ClientHttpServer : HttpServer
    {
        public ClientHttpServer()
        {

        }
        public override void handleGETRequest(HttpProcessor p, string method)
        {
            try
            {
                // Only the exact landing path gets a page. "/" and "*" also pass the processor's
                // path check, but they end in the 404 below.
                if (method == SvcMethods.landing)
                {
                    p.WriteLandingResponse();
                }
                else
                {
                    p.Write404Response();
                }
            }
            catch(Exception ex)
            {
                p.Write404Response();
                HostService.WriteLog("GET: " + ex.ToString());
            }
        }

        public override void handlePOSTRequest(HttpProcessor p, Stream inputData, string method)

        {
            try
            {
                // One serializer reads the capture and getimage bodies. It is replaced by a
                // response serializer before the answer is written.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(MIScanRequest));
                MIScanResponse m_objResponse = new MIScanResponse();
                MIScanService m_objService = new MIScanService();
                MIScanRequest MIScanReq_POST;
                if (method == SvcMethods.info)
                {
                    // info reads no body, so it also works when no Content-Length was sent and
                    // inputData is null.
                    m_objResponse = m_objService.info(null);
                }
                else if (method == SvcMethods.capture)
                {
                    // A body such as {"TimeOut":"5000","Gallery":false} maps onto MIScanRequest by
                    // property name. With no Content-Length, inputData is null, so ReadObject
                    // throws and the catch below answers 405.
                    MIScanReq_POST = (MIScanRequest)serializer.ReadObject(inputData);
                    // A body of JSON null gives a null request and a 405 without touching the
                    // scanner.
                    if (MIScanReq_POST != null)
                    {
                        m_objResponse = m_objService.Capture(MIScanReq_POST);
                    }
                    else
                    {
                        p.Write405Response();
                        return;
                    }
                }
                else if (method == SvcMethods.getimage)
                {
                    MIScanReq_POST = (MIScanRequest)serializer.ReadObject(inputData);
                    if (MIScanReq_POST != null)
                    {
                        m_objResponse = m_objService.GetImage(MIScanReq_POST);
                    }
                    else
                    {
                        p.Write405Response();
                        return;
                    }
                }
                else if (method == SvcMethods.uninit)
                {
                    m_objResponse = m_objService.Uninit();
                }
                else
                {
                    // Paths that passed validation but have no POST route, such as "/" or the
                    // landing path, get 404.
                    p.Write404Response();
                    return;
                }
                
                serializer = new DataContractJsonSerializer(typeof(MIScanResponse));
                MemoryStream ms = new MemoryStream();
                serializer.WriteObject(ms, m_objResponse);
                string strJson = Encoding.UTF8.GetString(ms.ToArray());
                p.WriteSuccessResponse(strJson);
            }
            catch (Exception ex)
            {
     HostService.WriteLog("POST: " + ex.ToString());
                p.Write405Response();
            }
        }

        /// <summary>
        /// HttpProcessor.process calls this when the request line names a verb or path outside its
        /// allowed lists.
        /// </summary>
        public override void handleOtherRequest(HttpProcessor p)
        {
            try
            {
                p.Write405Response();
            }
            catch(Exception ex)
            {
                HostService.WriteLog("OtherReq: " + ex.ToString());
            }
        }
        
        /// <summary>
        /// HttpServer.Listen calls this with the listening URL after a successful start. It passes
        /// exception text instead when binding fails or accepting ends unexpectedly.
        /// </summary>
        public override void ServerStatus(bool status, string url, string info)
        {
            if (status)
            {
                HostService.WriteLog("ServerStatus: " + url);
            }
            else
            {
                HostService.WriteLog("ServerStatus: " + info);
            }
        }

        /// <summary>
        /// The processor calls this for OPTIONS while still reading the request line, before any
        /// header is read.
        /// </summary>
        public override void handlePreFlightRequest(HttpProcessor p)
        {
            try
            {
                p.WritePreFlightResponse();
            }
            catch(Exception ex)
            {
                HostService.WriteLog("PreReq: " + ex.ToString());
            }
        }
    }
}
