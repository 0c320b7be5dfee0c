// Stands in for DPD's ParcelLifeCycleService 2.0 SOAP client (the code fixes its address): answers from the stand-in's parcels.
using System.Linq;
using dorrador.Stubs.DPD;

namespace dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService
{
    /// <summary>getTrackingData: status history of a parcel; an unknown parcel has no status info; a token not issued gives a SOAP fault.</summary>
    public class ParcelLifeCycleServicePublic_2_0
    {
        public string Url { get; set; }
        public authentication authenticationValue { get; set; }

        public TrackingResult getTrackingData(string parcelLabelNumber)
        {
            if (authenticationValue == null || !DpdStandIn.bValidToken(authenticationValue.authToken))
                throw new DpdFaultException("AUTH: authToken is invalid");
            var oResult = new TrackingResult();
            DpdParcel o;
            lock (DpdStandIn.Parcels) DpdStandIn.Parcels.TryGetValue(parcelLabelNumber ?? "", out o);
            if (o == null) return oResult;
            oResult.shipmentInfo = new ShipmentInfo { serviceDescription = new ContentItem { content = new[] { new ContentLine { content = o.sProduct } } } };
            oResult.statusInfo = o.colStatus.Select((kv, i) => new StatusInfo
            {
                date = kv.Key.ToString("s"),
                isCurrentStatus = i == o.colStatus.Count - 1,
                description = new ContentItem { content = new[] { new ContentLine { content = kv.Value } } }
            }).ToArray();
            return oResult;
        }
    }
}
