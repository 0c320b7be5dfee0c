namespace dorrador.TalsaLor.Manufacturing.Components
{
    /// <summary>Enums of the bills of materials.</summary>
    public static class PublicEnums
    {
        /// <summary>tdComponentPos.ComponentPosTypeID: 1 a nested bill, 2 a product, 3 taken from stock, 4 made externally into stock.</summary>
        public enum wfEnumComponentPosTypes { wfComponent = 1, ComponentPosTypeNormal = 2, wfCompStock = 3, wfCompExternalProductionStore = 4 }

        /// <summary>What deleting a position removes: ComponentSelf = the position with everything below it.</summary>
        public enum wfEnumComponentDeleteTypes { ComponentSelf = 0 }
    }
}
