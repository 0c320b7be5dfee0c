/*
 * Holds a media record's id and folder id. bMainPicture is marked IgnoreDataMember, which keeps it
 * out of data-contract serialization.
 */
using dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Product;
using System.Runtime.Serialization;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Entities.Media
{
    public class MediaEntity : IApiEntity
    {
        public string Id { get; set; }

        public string MediaFolderId { get; set; }

        [IgnoreDataMember]
        public bool bMainPicture { get; set; }
    }
}
