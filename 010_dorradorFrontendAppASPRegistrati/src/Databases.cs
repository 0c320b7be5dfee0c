/*
 * Holds a keyed collection of Database objects that share one database type, together with the app
 * instance that owns them. Items are added under a name and read back by position or by name
 * through the oItem indexers. Any failed lookup returns null instead of throwing. The backing
 * collection is created on first Add or enumeration. oCommands lazily supplies the command set for
 * this database type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

using System.Collections;


namespace dorrador.FrontendApp.ASPRegistration
{
    public class Databases : IEnumerable, ICommandInterface
    {

        #region public Functionality

        public Databases(AppInstance oAppInstance, wfEnumAdminDatabaseTypes lType)
        {
            moAppInstance = oAppInstance;
            mlType = lType;
        }


        /// <summary>
        /// IndexerName gives the indexer the name oItem for other .NET languages; both overloads
        /// must use the same name.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("oItem")]
        public Database this[int lIndex] 
        {
            get
            {
                Database oDatabase;
                try
                {
                    // Any exception, such as a bad index or a collection not yet created, is
                    // caught and reported as null.
                    oDatabase = (Database)this.mcolDatabases[lIndex];
                }
                catch
                {
                    return null;
                }

                return oDatabase;
            }
        
        
        }
        [System.Runtime.CompilerServices.IndexerName("oItem")]
         public Database this[string sIndex] 
        {
            get
            {
                Database oDatabase;
                try
                {
                    // A missing name gives null here, just like a bad position.
                    oDatabase = (Database)this.mcolDatabases[sIndex];
                }
                catch
                {
                    return null;
                }

                return oDatabase;
            }
        
        
        }
         public wfEnumAdminDatabaseTypes lType
        {
            get
            {
                return mlType;
            }
        
        }
         public int lCount()
         {
             // An empty, never-filled list reports 0 without creating the collection.
             if (mcolDatabases == null) return 0;

             return mcolDatabases.Count();
         }

        public void Add (Database oDatabase, string sName)
        {
            // Items are stored under sName, so they can be read back by that name through the
            // string indexer.
            if (mcolDatabases == null) mcolDatabases = new Collection();
             mcolDatabases.Add(oDatabase, sName, -1, -1);

        }
        public IEnumerator GetEnumerator()
        {
            // Creates an empty collection if needed, so foreach over a new list yields nothing
            // instead of failing.
            if (mcolDatabases == null) mcolDatabases = new Collection();

            return mcolDatabases.GetEnumerator();

        }
        public Commands oCommands
        {
            get
            {
                // Uses the owning app instance's AdminInfo, so oAppInstance must not be null when
                // this is first read.
                if (moCommands == null) moCommands = new Commands(moAppInstance.oAdminInfo, wfEnumAdminCommandTypes.wfCommandTypeAppDatabases, this.lType);
                return moCommands;
            }
        }

        public AppInstance oAppInstance
        {
            get
            {
                return moAppInstance;
            }
        }

        #endregion

        #region private definitions

        private AppInstance moAppInstance;
        private Commands moCommands;

        private Collection mcolDatabases;

        private wfEnumAdminDatabaseTypes mlType;

        #endregion
    }
}
