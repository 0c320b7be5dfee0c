/*
 * Maintains OrderIndex positions in two tables: the values of a dimension in tdDimensionValues and
 * the dimensions attached to a product in tdProductDimensions. For each table, an init method
 * numbers every row still at OrderIndex 0 above the current maximum. A pair of move methods then
 * swaps a row with its nearest numbered neighbour above or below. All state lives in the database:
 * each method reads the current indexes through glGetDBValue or a recordset and writes with
 * glDBUpdate, so nothing is kept between calls. The move methods treat index 0 as unordered, so
 * rows get a usable position once the init method has numbered them.
 */
using System;

namespace dorrador.TalsaLor.Stock.StockVariants
{
    /// <summary>
    /// Holds only static methods, so every call works from the order currently stored in the
    /// database.
    /// </summary>
    public class DimensionTools
    {
        //************************************************
        //gbInitDimensionValuesOrder
        //lDimensionID    = ID der Dimension
        //************************************************
        public static bool gbInitDimensionValuesOrder(Sys.Data.ClientInfo oClientInfo, int lDimensionID)
        {
            int lCurOrder = 0;

            // Numbering starts from the highest OrderIndex already used in this dimension, so new
            // numbers never collide with existing ones and unordered rows are placed after all
            // ordered ones.
            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MAX(OrderIndex)",
                                                                       "tdDimensionValues",
                                                                       "DimensionID=" + lDimensionID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            // Only rows still at OrderIndex 0 are picked up, sorted by ValueDesc, so they get
            // consecutive numbers in that order. Example: if the maximum is 3 and unordered values
            // Blue and Red exist, Blue gets 4 and Red gets 5.
            Sys.Data.Recordset rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "ValueID", "tdDimensionValues", "DimensionID=" + lDimensionID.ToString() + " AND OrderIndex=0", "", "ValueDesc");

            while (!rs.EOF)
            {
                lCurOrder++;
                // Each row is addressed by its ValueID, which is the first and only field of the
                // recordset.
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdDimensionValues", "OrderIndex=" + lCurOrder.ToString(), "ValueID=" + rs.get_Fields(0).Value.ToString());
                rs.MoveNext();
            }

            // The result is true whether or not any row was updated.
            return true;
        }

        //************************************************
        //gbMoveValueUp
        //lValueID    = Wert der hochzuschieben ist
        //************************************************
        public static Boolean gbMoveValueUp(Sys.Data.ClientInfo oClientInfo, int lValueID)
        {
            int lDimensionID;
            int lCurOrder;
            int lNewOrder;
            int lExValueID;

            // The dimension is looked up first so the neighbour search below stays within the
            // value's own dimension.
            lDimensionID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "DimensionID",
                                                                          "tdDimensionValues",
                                                                          "ValueID=" + lValueID.ToString(),
                                                                          0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OrderIndex",
                                                                       "tdDimensionValues",
                                                                       "ValueID=" + lValueID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The nearest smaller OrderIndex in the same dimension is the slot directly above.
            // Gaps are tolerated: with indexes 1, 3 and 5, moving the value at 5 finds 3.
            lNewOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MAX(OrderIndex)",
                                                                       "tdDimensionValues",
                                                                       "DimensionID=" + lDimensionID.ToString() + " AND OrderIndex<" + lCurOrder.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // A result of 0 is read as no row above. Because 0 also marks unordered rows, a
            // neighbour still at 0 is never chosen for a move up.
            if (lNewOrder == 0)
                return false; //Bereits an der obersten position

            // The neighbour's ID has to be read before either update. After the first update, two
            // rows briefly share lCurOrder, and a lookup by OrderIndex would no longer point at
            // one row.
            lExValueID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ValueID",
                                                                     "tdDimensionValues",
                                                                     "DimensionID=" + lDimensionID.ToString() + " AND OrderIndex=" + lNewOrder.ToString(),
                                                                     0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The swap is done by ID in two updates: first the neighbour takes the old index, then
            // the moved value takes the neighbour's. In the example, the value at 5 ends at 3 and
            // the former 3 ends at 5.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdDimensionValues", "OrderIndex=" + lCurOrder.ToString(), "ValueID=" + lExValueID.ToString());
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdDimensionValues", "OrderIndex=" + lNewOrder.ToString(), "ValueID=" + lValueID.ToString());

            // true means the two rows have swapped places.
            return true;
        }


        //************************************************
        //gbMoveValueDown
        //lValueID    = Wert der runtergeschoben wird
        //************************************************
        public static Boolean gbMoveValueDown(Sys.Data.ClientInfo oClientInfo, int lValueID)
        {
            int lDimensionID;
            int lCurOrder;
            int lNewOrder;
            int lExValueID;

            // This mirrors gbMoveValueUp, using MIN over larger indexes instead of MAX over
            // smaller ones.
            lDimensionID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "DimensionID",
                                                                          "tdDimensionValues",
                                                                          "ValueID=" + lValueID.ToString(),
                                                                          0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OrderIndex",
                                                                       "tdDimensionValues",
                                                                       "ValueID=" + lValueID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The nearest larger OrderIndex in the dimension is the slot directly below. With
            // indexes 1, 3 and 5, moving the value at 1 finds 3.
            lNewOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MIN(OrderIndex)",
                                                                       "tdDimensionValues",
                                                                       "DimensionID=" + lDimensionID.ToString() + " AND OrderIndex>" + lCurOrder.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // 0 here means no larger index was found, so the value is already last. A value that
            // itself sits at 0 finds the smallest numbered row instead and is swapped into that
            // row's slot.
            if (lNewOrder == 0)
                return false; //Bereits an der untersten Position

            // Read before the updates, for the same reason as in gbMoveValueUp.
            lExValueID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "ValueID",
                                                                     "tdDimensionValues",
                                                                     "DimensionID=" + lDimensionID.ToString() + " AND OrderIndex=" + lNewOrder.ToString(),
                                                                     0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // This is the same two-step swap by ID. Starting from 1 and 3, the moved value ends at
            // 3 and its neighbour at 1.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdDimensionValues", "OrderIndex=" + lCurOrder.ToString(), "ValueID=" + lExValueID.ToString());
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdDimensionValues", "OrderIndex=" + lNewOrder.ToString(), "ValueID=" + lValueID.ToString());

            // true only after a swap; every other path has already returned false.
            return true;

        }


        //************************************************
        //gbInitProductDimensionsOrder
        //lProductID    = ArtikelID der Dimensionen sortiert werden sollen
        //************************************************
        public static Boolean gbInitProductDimensionsOrder(Sys.Data.ClientInfo oClientInfo, int lProductID)
        {
            int lCurOrder = 0;

            // Same scheme as gbInitDimensionValuesOrder, applied to the dimensions attached to one
            // product. Numbering continues after that product's highest OrderIndex.
            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MAX(OrderIndex)",
                                                                       "tdProductDimensions",
                                                                       "ProductID=" + lProductID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // Unlike the value version, no sort column is passed here. The order in which
            // unordered dimensions get their numbers is therefore whatever order the recordset
            // returns.
            Sys.Data.Recordset rs = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "DimensionID", "tdProductDimensions",
                                                                                     "ProductID=" + lProductID.ToString() + " AND OrderIndex=0");


            while (!rs.EOF)
            {
                lCurOrder++;
                // In this code a product dimension row is not identified by a single ID, so each
                // update is keyed by ProductID and DimensionID together.
                Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdProductDimensions", "OrderIndex=" + lCurOrder.ToString(),
                    "ProductID=" + lProductID.ToString() + " AND DimensionID=" + rs.get_Fields(0).Value.ToString());
                rs.MoveNext();
            }


            // Like the value version, this returns true in every case.
            return true;
        }

        //************************************************
        //gbMoveProductDimensionUp
        //lProductID   = ArtikelID
        //lDimensionID    = Dimension die hochzuschieben ist
        //************************************************
        public static Boolean gbMoveProductDimensionUp(Sys.Data.ClientInfo oClientInfo, int lProductID, int lDimensionID)
        {
            int lCurOrder;
            int lNewOrder;
            int lExDimensionID;

            // The current index is read for this product and dimension pair; every lookup below is
            // limited to the same product.
            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OrderIndex",
                                                                       "tdProductDimensions",
                                                                       "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lDimensionID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // This finds the nearest smaller index among the product's dimensions. As in
            // gbMoveValueUp, 0 is read as no slot above.
            lNewOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MAX(OrderIndex)",
                                                                       "tdProductDimensions",
                                                                       "ProductID=" + lProductID.ToString() + " AND OrderIndex<" + lCurOrder.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            if (lNewOrder == 0)
                return false; //Bereits an der obersten position

            // The neighbour is found by product and index, and must be read before the swap
            // changes any index.
            lExDimensionID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "DimensionID",
                                                                     "tdProductDimensions",
                                                                     "ProductID=" + lProductID.ToString() + " AND OrderIndex=" + lNewOrder.ToString(),
                                                                     0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // The neighbour first takes the current index, then the moved dimension takes the
            // neighbour's. Example: a dimension at 2 with a neighbour at 1 ends at 1, and the
            // neighbour ends at 2.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdProductDimensions", 
                                                         "OrderIndex=" + lCurOrder.ToString(),
                                                         "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lExDimensionID.ToString());
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdProductDimensions",
                                                         "OrderIndex=" + lNewOrder.ToString(),
                                                         "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lDimensionID.ToString());

            // true means the two dimensions have swapped places.
            return true;
        }

        //************************************************
        //gbMoveProductDimensionDown
        //lProductID   = ArtikelID
        //lDimensionID    = Dimension die runtergeschoben wird
        //************************************************
        public static Boolean gbMoveProductDimensionDown(Sys.Data.ClientInfo oClientInfo, int lProductID, int lDimensionID)
        {
            int lCurOrder;
            int lNewOrder;
            int lExDimensionID;

            // Mirror of gbMoveProductDimensionUp, searching for the nearest larger index within
            // the same product.
            lCurOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "OrderIndex",
                                                                       "tdProductDimensions",
                                                                       "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lDimensionID.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            lNewOrder = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "MIN(OrderIndex)",
                                                                       "tdProductDimensions",
                                                                       "ProductID=" + lProductID.ToString() + " AND OrderIndex>" + lCurOrder.ToString(),
                                                                       0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // No larger index means the dimension is already last. A dimension still at 0 is
            // instead swapped into the product's smallest numbered slot.
            if (lNewOrder == 0)
                return false; //Bereits an der untersten Position

            // Read before the updates, for the same reason as in gbMoveProductDimensionUp.
            lExDimensionID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "DimensionID",
                                                                     "tdProductDimensions",
                                                                     "ProductID=" + lProductID.ToString() + " AND OrderIndex=" + lNewOrder.ToString(),
                                                                     0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);

            // Swap by product and dimension keys. Starting from 1 and 2, the moved dimension ends
            // at 2 and its neighbour at 1.
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdProductDimensions",
                                                         "OrderIndex=" + lCurOrder.ToString(),
                                                         "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lExDimensionID.ToString());
            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdProductDimensions",
                                                         "OrderIndex=" + lNewOrder.ToString(),
                                                         "ProductID=" + lProductID.ToString() + " AND DimensionID=" + lDimensionID.ToString());

            // true only when a swap was made.
            return true;
        }

    }
}
