/*
 * Serializable options for CreateHttpClient; its Handler copies the cookie, redirect, proxy and
 * client-certificate settings from here onto a new HttpClientHandler.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using LanlaTraNetFramework.Remoting.Models;

namespace LanlaTraNetFramework.Remoting.Messages
{
    public static partial class CreateHttpClient
    {
        /// <summary>
        /// Marked for BinaryFormatter, which must also serialize the objects placed in Proxy and
        /// ClientCertificates, so those need to be serializable types too.
        /// </summary>
        [Serializable]
        public class Request : IRemotingRequest<Response>
        {
            /// <see cref="HttpClientHandler.UseCookies"/>
            public bool UseCookies { get; set; }

            /// <see cref="HttpClientHandler.AllowAutoRedirect"/>
            public bool AllowAutoRedirect { get; set; }

            public bool IgnoreCertificateErrors { get; set; }

            /// <see cref="HttpClientHandler.UseProxy"/>
            public bool UseProxy { get; set; }

            /// <see cref="HttpClientHandler.Proxy"/>
            public IWebProxy Proxy { get; set; }

            /// <see cref="HttpClientHandler.ClientCertificateOptions"/>
            public ClientCertificateOption ClientCertificateOptions { get; set; }

            /// <see cref="HttpClientHandler.ClientCertificates"/>
            public X509Certificate[] ClientCertificates { get; set; } = new X509Certificate[0];
        }
    }
}
