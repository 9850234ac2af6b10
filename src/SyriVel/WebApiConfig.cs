/*
 * Sets up Web API during startup. It enables attribute routing, adds AllowOptionsHandler to the
 * message pipeline, and forces JSON content negotiation.
 */
using System.Net.Http.Formatting;
using System.Web.Http;
using JilFormatter1;
using TLibs;
using TWebApi;
using Owin;
using Microsoft.AspNet.SignalR;
using System;
using System.Net.Http.Handlers;

namespace SyriVel
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            TFile.WriteLog("Register");

            config.MapHttpAttributeRoutes();

            config.MessageHandlers.Add(new AllowOptionsHandler());
            JsonMediaTypeFormatter jsonMediaTypeFormatter = new JsonMediaTypeFormatter();
            config.Services.Replace(typeof(IContentNegotiator), new JsonContentNegotiator(jsonMediaTypeFormatter));
            // Clearing drops the default formatters, so only the Jil and binary formatters remain
            // registered. The JsonMediaTypeFormatter given to the negotiator is not added to this
            // list.
            config.Formatters.Clear();
            config.Formatters.Add(new JilMediaTypeFormatter());
            config.Formatters.Add(new BinaryMediaTypeFormatter());


        }
    }
}
