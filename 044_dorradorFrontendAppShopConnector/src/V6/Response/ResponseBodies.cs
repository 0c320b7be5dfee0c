/*
 * Holds the shapes used to read API responses. ErrorResponse carries the errors list that the
 * resources turn into exceptions. Response<T> is a generic envelope with meta, links, typed data
 * and relationships.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Serializers;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Response
{
    public class ErrorResponse
    {
        public List<Error> errors { get; set; }
    }
    public class Error
    {
        public string Status { get; set; }
        public string Code { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Detail { get; set; }
    }

    public class Response<T>
    {
        public Meta Meta { get; set; }
        public List<Object> Links { get; set; }
        public T Data { get; set; }
        public List<Object> Relationship { get; set; }
    }

    
}
