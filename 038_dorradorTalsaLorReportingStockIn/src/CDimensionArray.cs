/*
 * Holds dimension records, each with an id, a name, serial and charge flags and a key, and gathers
 * them in a collection. Dimensions builds each DimensionItem in Add and stores it in a
 * dorrador.Sys.Tools.Collection that its constructor creates. It then exposes the items by index,
 * count and enumeration, and removes them by a string key.
 */
using System;

namespace dorrador.TalsaLor.Reporting.StockInfo
{


	public class DimensionItem
	{
		/// <summary>
		/// Add sets this from its first argument; it is separate from the sKey that Add hands to
		/// the collection.
		/// </summary>
		public System.String Key = null;
		private int mvarlDimID = 0;
		public int lDimID
		{
			get
			{
				 return mvarlDimID; 
			}
			set
			{
				 mvarlDimID = value; 
			}
		}
		private System.String mvarsDimName;
		public System.String sDimName
		{
			get
			{
				 return mvarsDimName; 
			}
			set
			{
				 mvarsDimName = value; 
			}
		}

        private bool mvarbIsSerial = false;
		public bool bIsSerial
		{
			get
			{
				 return mvarbIsSerial; 
			}
			set
			{
				 mvarbIsSerial = value; 
			}
		}

		private bool mvarbIsCharge = false;
		public bool bIsCharge
		{
			get
			{
				 return mvarbIsCharge; 
			}
			set
			{
				 mvarbIsCharge = value; 
			}
		}

	}

	public class Dimensions : System.Collections.IEnumerable
	{
		private dorrador.Sys.Tools.Collection mCol = null;

        /// <summary>
        /// Passes an empty sKey, so the item takes the zero-length branch in the other Add.
        /// </summary>
        public DimensionItem Add(ref string Key, ref int lDimID, ref string sDimName, 
                                      ref bool bIsSerial, ref bool bIsCharge)
		{
            System.String argsKey = "";
            return Add(ref Key, ref lDimID, ref sDimName, ref bIsSerial, ref bIsCharge, ref argsKey);
		}

		public DimensionItem Add(ref string Key, ref int lDimID, ref string sDimName, 
                                      ref bool bIsSerial, ref bool bIsCharge, ref string sKey)
		{
			//create a new object
			DimensionItem objNewMember = null;
			objNewMember = new DimensionItem();


			//set the properties passed into the method
			objNewMember.Key = Key;
            objNewMember.lDimID = lDimID;
            objNewMember.sDimName = sDimName;
            objNewMember.bIsSerial = bIsSerial;
            objNewMember.bIsCharge = bIsCharge;
			// A zero-length sKey adds the item with ""; any other sKey is handed on as the item's
			// collection key.
			if (dorrador.Sys.Tools.StringFunctions.Len(sKey) == 0)
			{
				mCol.Add(objNewMember, "", -1, -1);
			}
			else
			{
				mCol.Add(objNewMember, sKey, -1, -1);
			}


			//return the object created
            return objNewMember;

		}

		/// <summary>
		/// The index goes straight to mCol, so its base and range are whatever that Collection
		/// uses.
		/// </summary>
		public DimensionItem this[int lIndexKey]
		{
			get
			{
				 return (DimensionItem)mCol[lIndexKey]; 
			}
		}



		public int Count
		{
			get
			{
				 return mCol.Count(); 
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return mCol.GetEnumerator();
		}



		public void Remove(ref string sIndexKey)
		{
			mCol.Remove(sIndexKey);
		}

		private void  Class_Initialize_Renamed()
		{
			mCol = new dorrador.Sys.Tools.Collection();
		}
		/// <summary>
		/// mCol has to exist before any other member runs, because each of them works through it.
		/// </summary>
		public Dimensions()
		{
			Class_Initialize_Renamed();
		}
    }
}
