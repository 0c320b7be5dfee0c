/*
 * Besides the status fields, returns ProductStockReservation objects in a list that starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace dorrador.TalsaLor.Base.SoapAPI.DataTypes
{
    public class ResponseDeleteProductReservation : SoapAPIResponse
    {
        public List<ProductStockReservation> ProductStockReservations { get; set; } = new List<ProductStockReservation>();
    }
}
