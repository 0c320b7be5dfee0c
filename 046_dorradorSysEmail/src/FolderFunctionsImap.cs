/*
 * Resolves and changes IMAP mail folders stored in tdMailFolders, whose position in a mailbox is
 * kept as a FolderTree path string in tdMailFolderTrees. Most lookups first find the mailbox's
 * root folder (type mfIMAP) with glGetMainFolder. They then search that root's FolderTree prefix
 * for mfIMAPSub subfolders, such as the trash or drafts folder. Creating, moving and deleting
 * folders all end in fbChangeMailTree, which rewrites the owner's FolderTree rows and then removes
 * rows left without a tree. Errors are usually caught and added to oClientInfo.oErrors, and the
 * method returns its default value.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Base.General;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.Sys.Email
{
	public class FolderFunctionsImap
	{


		/// <summary>
		/// Finds the mfIMAP root folder of a mailbox for any folder in it, and returns 0 if none is
		/// found or an error occurs. It tries three ways in turn: the folder itself when its type
		/// is mfIMAP, then its RootFolderID property, then a walk up its FolderTree.
		/// </summary>
		public static int glGetMainFolder( ClientInfo oClientInfo, int lImapFolderID )
		{
			int lMainFolderID = 0;
			try
			{
				//*Wenn bereits IMAP, wird ID zurückgegeben
				if ( Operators.CompareString( FolderFunctions.gsGetFolderTypeName( oClientInfo, lImapFolderID ), "mfIMAP", false ) == 0 )
				{
					return lImapFolderID;
				}

				//* Werde MailFolderID direkt ausgelesen
				lMainFolderID = FolderFunctions.glGetMailFolderProperty( oClientInfo, lImapFolderID, "RootFolderID" );

				// A stored RootFolderID property is used as is; only a missing or non-positive
				// value falls through to the tree walk.
				if ( lMainFolderID > 0 ) return lMainFolderID;

				string sOwner = FolderFunctions.gsGetFolderOwner( oClientInfo, lImapFolderID );
				string sTempFolderTree = gsGetFolderTree( oClientInfo, sOwner, lImapFolderID );

				string sClause = "tdMailFolders.MailFolderType='mfIMAP' AND tdMailFolders.Owner=" + sOwner.gs2Sql();

				// Each pass cuts the last five characters, which is one tree level of four
				// characters plus a dot. It then looks for an mfIMAP folder of the same owner at
				// that shorter path. For example, "0001.0004.0009." is tried as "0001.0004." and
				// then "0001.", and the loop stops at the first match or when the path is empty.
				while ( lMainFolderID == 0 & Operators.CompareString( sTempFolderTree, string.Empty, false ) != 0 )
				{
					sTempFolderTree = sTempFolderTree.Remove( sTempFolderTree.Length - 5 );
					lMainFolderID = DataMethods.glGetDBValue( oClientInfo, "tdMailFolders.MailFolderID",
						"tdMailFolders INNER JOIN tdMailFolderTrees ON tdMailFolders.MailFolderID=tdMailFolderTrees.MailFolderID AND tdMailFolders.Owner=tdMailFolderTrees.Owner",
						DataTools.gsClauseAnd( sClause, "tdMailFolderTrees.FolderTree=" + sTempFolderTree.gs2Sql() ) );
				}
			}
			catch ( Exception ex )
			{
				// Same handling as in the other methods here: the exception message is added to
				// oErrors, and the method returns whatever it had found so far, here 0.
				ProjectData.SetProjectError( ex );
				Exception exception1 = ex;
				oClientInfo.oErrors.bAdd( exception1.Message );
				ProjectData.ClearProjectError();
			}

			return lMainFolderID;
		}

		/// <summary>
		/// Returns one mfIMAPSub folder that lies below lMainFolderID at any depth and also meets
		/// the caller's extra SQL condition in sFolderClause. Returns 0 on no match or on error.
		/// </summary>
		public static int glGetSubFolderID( ClientInfo oClientInfo, int lMainFolderID, string sFolderClause )
		{
			int result = 0;
			try
			{
				// * Besitzer des Postfachs ermitteln
				string sOwner = FolderFunctions.gsGetFolderOwner( oClientInfo, lMainFolderID );

				string sFolderTree = gsGetFolderTree( oClientInfo, sOwner, lMainFolderID );

				string sClause = "tdMailFolders.Owner=" + sOwner.gs2Sql();
				// The trailing % makes this a prefix match on the root's path, so all descendants
				// qualify. If the root has no tree row, the pattern is just "%", and every folder
				// of that owner matches.
				sClause = DataTools.gsClauseAnd( sClause, "tdMailFolderTrees.FolderTree like " + DataTools.gsStr2Sql( sFolderTree + "%" ) );
				sClause = DataTools.gsClauseAnd( sClause, "tdMailFolders.MailFolderType='mfIMAPSub'" );
				sClause = DataTools.gsClauseAnd( sClause, sFolderClause );
				result = DataMethods.glGetDBValue( oClientInfo, "tdMailFolders.MailFolderID",
						"tdMailFolders INNER JOIN tdMailFolderTrees ON tdMailFolders.MailFolderID=tdMailFolderTrees.MailFolderID AND tdMailFolders.Owner=tdMailFolderTrees.Owner",
						sClause );
			}
			catch ( Exception ex )
			{
				ProjectData.SetProjectError( ex );
				Exception exception1 = ex;
				oClientInfo.oErrors.bAdd( exception1.Message );
				ProjectData.ClearProjectError();
			}

			return result;
		}

		/// <summary>
		/// True when some folder has an IMAPOutgoingMailFolderID property whose value is lFolderID,
		/// meaning the folder is registered as a mailbox's outgoing folder.
		/// </summary>
		public static bool gbIsOutgoingFolder( ClientInfo oClientInfo, int lFolderID )
		{

			return DataMethods.gbDBExists( oClientInfo, "1", "tdMailFolders inner join tdMailFolderProperties on tdMailFolders.MailFolderID = tdMailFolderProperties.MailFolderID", "PropertyName='IMAPOutgoingMailFolderID' AND PropertyValue=" + Conversions.ToString( lFolderID ) );
		}

		/// <summary>
		/// Decides only from the folder description, in lower case. A missing folder yields an
		/// empty description and so false.
		/// </summary>
		public static bool gbCheckDeletedFolder( ClientInfo oClientInfo, int lFolderID )
		{
			//* Sicherstellen dass der Ordner ein papierkorb ist!
			string sDesc = DataMethods.gsGetDBValue( oClientInfo, "MailFolderDesc", "tdMailFolders", "MailFolderID=" + Conversions.ToString( lFolderID ), "" ).ToLower();

			if ( !string.IsNullOrEmpty( sDesc ) )
			{
				sDesc = sDesc.ToLower();
				// The description may carry a path prefix, so only its ending is compared, for
				// example "inbox.trash" or "posteingang/gelöscht".
				if ( sDesc.EndsWith( "trash" ) || sDesc.EndsWith( "gelöscht" ) )
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Looks up the trash subfolder of the folder's mailbox by trying description patterns in a
		/// fixed order; the first one that matches wins.
		/// </summary>
		public static int glGetDeletedFolder( ClientInfo oClientInfo, int lFolderID )
		{
			//* Besitzer des Postfachs ermitteln
			int lMainFolderID = glGetMainFolder( oClientInfo, lFolderID );

			if ( lMainFolderID == 0 ) return 0;

			string sClause = "tdMailFolders.MailFolderDesc like '%trash'";
			int lFolderDeleteID = glGetSubFolderID( oClientInfo, lMainFolderID, sClause );
			if ( lFolderDeleteID == 0 )
			{
				// The first two patterns must match at the end of the description. The third,
				// Gelöscht, may appear anywhere in it.
				sClause = "tdMailFolders.MailFolderDesc like '%Papierkorb'";
				lFolderDeleteID = glGetSubFolderID( oClientInfo, lMainFolderID, sClause );
			}
			if ( lFolderDeleteID == 0 )
			{
				sClause = "tdMailFolders.MailFolderDesc like '%Gelöscht%'";
				lFolderDeleteID = glGetSubFolderID( oClientInfo, lMainFolderID, sClause );
			}
			return lFolderDeleteID;
		}

		/// <summary>
		/// Same search as glGetDeletedFolder for the drafts folder: first a description ending in
		/// Drafts, then one ending in Entwürfe.
		/// </summary>
		public static int glGetDraftFolder( ClientInfo oClientInfo, int lFolderID )
		{
			int lMainFolderID = glGetMainFolder( oClientInfo, lFolderID );

			if ( lMainFolderID == 0 ) return 0;

			string sClause = "tdMailFolders.MailFolderDesc like '%Drafts'";
			int lID = glGetSubFolderID( oClientInfo, lMainFolderID, sClause );
			if ( lID == 0 )
			{
				sClause = "tdMailFolders.MailFolderDesc like '%Entwürfe'";
				lID = glGetSubFolderID( oClientInfo, lMainFolderID, sClause );
			}
			return lID;
		}

		/// <summary>
		/// Two folders share a mailbox when both resolve to the same root. When neither root is
		/// found, both are 0, and the result is false, not true.
		/// </summary>
		public static bool gbArePartOfSameMailbox( ClientInfo oClientInfo, int lFolderID1, int lFolderID2 )
		{
			//* Besitzer des Postfachs ermitteln
			int lMainFolderID1 = glGetMainFolder( oClientInfo, lFolderID1 );
			int lMainFolderID2 = glGetMainFolder( oClientInfo, lFolderID2 );

			if ( lMainFolderID1 == lMainFolderID2 && lMainFolderID1 != 0 )
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		//#*********************
		//#* MailFolder-Funktionen für IMAP
		//#*********************
		public static Recordset frsGetSubFolders( ClientInfo oClientInfo, int lFolderID )
		{
			// This and the next three methods pass their arguments unchanged to the matching
			// FolderFunctions method.
			return FolderFunctions.grsGetSubFolders( oClientInfo, lFolderID );
		}

		public static bool gbUpdateMailFolderProperties( ClientInfo oClientInfo, int lFolderID, string sPropertyName, string sPropertyValue )
		{
			return FolderFunctions.gbUpdateMailFolderProperties( oClientInfo, lFolderID, sPropertyName, sPropertyValue );
		}

		public static DynamicObject goLoadFolderProperties( ClientInfo oClientInfo, int lMailFolderID )
		{
			return FolderFunctions.goLoadFolderProperties( oClientInfo, lMailFolderID );
		}

		public static string gsGetFolderOwner( ClientInfo oClientInfo, int lFolderID )
		{
			return FolderFunctions.gsGetFolderOwner( oClientInfo, lFolderID );
		}

		/// <summary>
		/// Reads the folder's path string for the given owner. Returns an empty string when the
		/// folder has no tree row.
		/// </summary>
		public static string gsGetFolderTree( ClientInfo oClientInfo, string sOwner, int lFolderID )
		{

			return DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees", "MailFolderID=" + Conversions.ToString( lFolderID ) + " AND Owner=" + sOwner.gs2Sql(), "" );

		}

		/// <summary>
		/// Deletes a folder by running method "4" of fbChangeMailTree on it, with no second folder.
		/// When that call returns false, its message goes to oErrors and the result is false.
		/// </summary>
		public static bool gbDeleteFolder( ClientInfo oClientInfo, int lFolderID )
		{
			try
			{
				string sOwner = FolderFunctions.gsGetFolderOwner( oClientInfo, lFolderID );
				string sInfo_S = string.Empty;
				if ( !fbChangeMailTree( oClientInfo, "4", ref sInfo_S, sOwner, lFolderID.ToString(), string.Empty ) )
				{
					oClientInfo.oErrors.bAdd( sInfo_S );
					return false;
				}
			}
			catch ( Exception ex )
			{
				ProjectData.SetProjectError( ex );
				Exception exception1 = ex;
				oClientInfo.oErrors.bAdd( exception1.Message );
				ProjectData.ClearProjectError();
			}
			return true;
		}

		/// <summary>
		/// Creates a new mfIMAPSub folder under lRootFolderNode and returns its new ID. The ID is
		/// taken before anything is written, so it is returned even if a later step fails.
		/// lInsertType is passed to fbChangeMailTree as its method code, and its default is 3.
		/// </summary>
		public static int glCreateFolder( ClientInfo oClientInfo, int lRootFolderNode, string sFolderName, string sFolderDesc, int lInsertType = 3 )
		{
			int result = 0;
			try
			{
				//* Neue ID
				result = RecordID.glGetNextRecordID( oClientInfo, "tdMailFolders" );
				//* Besitzer ermitteln, neuer Ordner ist immer ein Unterordner von lRootFolderNode
				string sTreePath = FolderFunctionsImap.gsGetFolderOwner( oClientInfo, lRootFolderNode );

				// sTreePath holds the owner of the parent folder. The new folder gets this as its
				// Owner, and its ParentFolderID is the parent's ID.
				StringBuilder sbSql = new StringBuilder( "INSERT INTO tdMailFolders (MailFolderID,MailFolderName,MailFolderDesc,MailFolderType,Owner,ParentFolderID) VALUES (" );
				sbSql.Append( result );
				sbSql.Append( "," );
				sbSql.Append( sFolderName.gsStr2Sql() );
				sbSql.Append( "," );
				sbSql.Append( sFolderDesc.gsStr2Sql() );
				sbSql.Append( "," );
				sbSql.Append( "'mfIMAPSub'" );
				sbSql.Append( "," );
				sbSql.Append( sTreePath.gsStr2Sql() );
				sbSql.Append( "," );
				sbSql.Append( lRootFolderNode );
				sbSql.Append( ")" );
				DataMethods2.glDBExecute( oClientInfo, sbSql.ToString() );

				//* Properties in TDMailFolderProperties anlegen
				FolderFunctionsImap.gbUpdateMailFolderProperties( oClientInfo, result, "ImapFolderName", sFolderDesc );

				string sInfo_S = "";

				// Adds the new folder to the tree below the parent. A failure here is only
				// reported in oErrors: the folder row stays, and its ID is still returned.
				if ( !FolderFunctionsImap.fbChangeMailTree( oClientInfo, lInsertType.gsCStr(), ref sInfo_S, sTreePath, lRootFolderNode.gsCStr(), result.gsCStr() ) )
					oClientInfo.oErrors.bAdd( sInfo_S );
			}
			catch ( Exception ex )
			{
				ProjectData.SetProjectError( ex );
				Exception exception1 = ex;
				oClientInfo.oErrors.bAdd( exception1.Message );
				ProjectData.ClearProjectError();
			}

			return result;
		}


		/// <summary>
		/// Changes an owner's FolderTree rows according to sMethod. Codes "5", "6" and "7" move the
		/// folder sNewGroup, with its subtree, relative to sGroup. Code "4" removes sGroup and
		/// everything below it. Any other code inserts sNewGroup relative to sGroup. Only the depth
		/// and nesting checks return false; the other paths return true, also after an exception
		/// has been caught.
		/// </summary>
		internal static bool fbChangeMailTree( ClientInfo oClientInfo, string sMethod, ref string sInfo, string sOwner, string sGroup, string sNewGroup )
		{
			string sFolderTree_S;
			Recordset rsTree;
			// A path is five characters per level, so 50 characters is ten levels.
			int lMaxLength = 50;

			//'* Diese Funktion basiert auf diversen Unterfunktionen
			string sMethod_S = sMethod;
			// The plain | runs every comparison, which is harmless here because all three only
			// compare strings.
			if ( Operators.CompareString( sMethod_S, "5", false ) == 0 | Operators.CompareString( sMethod_S, "6", false ) == 0 | Operators.CompareString( sMethod_S, "7", false ) == 0 )
			{

				string sTargetFolderTree, sSourceFolderTree;
				Recordset rs = null;

				//'Hole Quell und Ziel Tree.
				sTargetFolderTree = DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees", "MailFolderID=" + Conversions.ToString( sGroup.glCInt() ) + " and Owner=" + sOwner.gsStr2Sql(), "" );
				sSourceFolderTree = DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees", "MailFolderID=" + Conversions.ToString( sNewGroup.glCInt() ) + " and Owner=" + sOwner.gsStr2Sql(), "" );

				//'Prüfe ob das Ziel unterhalb der Quelle liegt
				if ( Operators.CompareString( sSourceFolderTree, sTargetFolderTree.Left( sSourceFolderTree.Length ), false ) == 0 )
				{
					// Stops a folder from being moved into its own subtree. Because sGroup is the
					// target and sNewGroup the moved folder, a target path that starts with the
					// source path lies below the source.
					sInfo = Dictionary.gsTranslate(oClientInfo, "Die maximale Verschachtelungstiefe ist erreicht.");
					return false;
				}
				else
				{
					try
					{
						// "____.%" matches only paths at least one level deeper than the source,
						// so the source row itself is not in this set. Each descendant's new
						// length is target length + its length - source length, and the move is
						// refused when that reaches 50.
						if ( Operators.CompareString( sSourceFolderTree, "", false ) != 0 )
						{
							//'hol alle unterknoten der quelle
							rs = DataMethods.grsGetDBRecordset( oClientInfo, "*", "tdMailFolderTrees",
								"FolderTree like " + ( sSourceFolderTree + "____.%" ).gs2Sql() + " and owner=" + sOwner.gsStr2Sql() );
							//loop durch die einzelnen Unterknoten der Quelle
							while ( !rs.EOF )
							{
								//'Heist: wenn Ziel+Unterknoten der quelle-die grundquelle länger
								//'als MaximaleOrdnerTiefe ist, dann mecker
								if ( checked( sTargetFolderTree.Length + rs.get_Item( "FolderTree" ).sValue.Length - sSourceFolderTree.Length ) == lMaxLength )
								{
									// The same depth message as the nesting check; nothing has
									// been changed yet, because the transaction starts only after
									// this loop.
									sInfo = Dictionary.gsTranslate(oClientInfo, "Die maximale Verschachtelungstiefe ist erreicht.");
									return false;
								}
								rs.MoveNext();
							}
						}

						//* Anfang Transaktion
						oClientInfo.oDataConn.gbBeginTrans( oClientInfo );
						//'lösche den Knoten unter dem ziel in der GruppenTree
						GroupTreesT.gbDeleteGroupTree( oClientInfo, "MailFolderTrees", sNewGroup, ref sInfo, "Owner=" + sOwner.gsStr2Sql() );
						//'Fügt den Gruppen- und Zieltree ein
						GroupTreesT.gbInsertGroupTree( oClientInfo, "MailFolderTrees", sGroup, sNewGroup, checked( sMethod.glCInt() - 4 ), ref sInfo, "Owner=" + sOwner.gsStr2Sql() );
						// The moved folder's new path is read back after gbInsertGroupTree. Each
						// descendant keeps its part below the source and gets this new path as its
						// prefix. The move codes are passed on as 1 to 3, by subtracting 4.
						if ( Operators.CompareString( sSourceFolderTree, "", false ) != 0 )
						{
							sTargetFolderTree = DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees",
								"MailFolderID=" + Conversions.ToString( sNewGroup.glCInt() ) + " and Owner=" + sOwner.gsStr2Sql() );
							//'loop durch unterknoten
							rs.MoveFirst();
							while ( !rs.EOF )
							{
								// Example: source "0001.0002.", descendant "0001.0002.0005.", new
								// source path "0003.0001.". The kept tail is "0005.", so the
								// descendant becomes "0003.0001.0005.".
								string sNewValue = StringFunctions.Right( rs.get_Item( "FolderTree" ).sValue, ( rs.get_Item( "FolderTree" ).sValue.Length - sSourceFolderTree.Length ) );
								sNewValue = sTargetFolderTree + sNewValue;
								DataMethods2.glDBUpdate( oClientInfo, "tdMailFolderTrees", "FolderTree=" + sNewValue.gsStr2Sql(),
									"MailFolderID=" + Conversions.ToString( rs.get_Item( "MailFolderID" ).lValue ) + " and Owner=" + sOwner.gsStr2Sql() );

								rs.MoveNext();
							}
						}

						//'mark/sweep und remove folders and trees not needed anymore.
						DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "foldertree is null and Owner=" + sOwner.gsStr2Sql() );

						//* Ende Transaktion
						oClientInfo.oDataConn.gbCommitTrans( oClientInfo );
					}
					catch ( Exception ex )
					{
						ProjectData.SetProjectError( ex );
						Exception exception = ex;
						// Any failure after the transaction began rolls back every tree change of
						// the move. The exception is not reported to sInfo or oErrors.
						oClientInfo.oDataConn.gbRollbackTrans( oClientInfo );
						ProjectData.ClearProjectError();
					}
				}
			}
			else if ( Operators.CompareString( sMethod_S, "4", false ) == 0 )
			//'alternativ: löschen/entfernen
			{
				// For a folder with no tree row, code "4" does nothing and still returns true.
				sFolderTree_S = DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees",
					"Owner=" + sOwner.gs2Sql() + " AND MailFolderID = " + sGroup.glCInt().ToString() );
				if ( !string.IsNullOrEmpty( sFolderTree_S ) )
				{
					// This matches the folder and all its descendants, newest path first, so
					// deeper rows are handled before their parents. Each folder row is kept but
					// marked with RemoveManuell=-1.
					rsTree = DataMethods.grsGetDBRecordset( oClientInfo, "MailFolderID", "tdMailFolderTrees", "FolderTree like " + ( sFolderTree_S + "%" ).gsStr2Sql() + " and Owner=" + sOwner.gs2Sql(), "", "FolderTree desc" );
					while ( !rsTree.EOF )
					{
						GroupTreesT.gbDeleteGroupTree( oClientInfo, "MailFolderTrees", rsTree.get_Item( "MailFolderID" ).sValue, ref sInfo, "Owner=" + sOwner.gs2Sql() );

						//* Ordner als entfernt markieren
						DataMethods2.glDBUpdate( oClientInfo, "tdMailFolders", "RemoveManuell=-1", "MailFolderID=" + rsTree.get_Item( "MailFolderID" ).sValue.glCInt().ToString() );
						rsTree.MoveNext();
					}
					//'mark/sweep und remove folders and trees not needed anymore.
					DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "FolderTree is null and Owner=" + sOwner.gs2Sql() );
				}
			}
			else
			{
				//'hier beginnt der Ueblichkeitsblock für andere Aktionen
				try
				{

					//mark/sweep und remove folders and trees not needed anymore.
					DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "foldertree is null and Owner=" + sOwner.gsStr2Sql() );

					// The parent's path decides whether a child level fits: a parent path already
					// 50 characters long has no room for one more level.
					sFolderTree_S = DataMethods.gsGetDBValue( oClientInfo, "FolderTree", "tdMailFolderTrees", "MailFolderID=" + sGroup.glCInt() + " and Owner=" + sOwner.gsStr2Sql() );

					if ( sFolderTree_S.Length == lMaxLength )
					{
						sInfo = Dictionary.gsTranslate(oClientInfo, "Die maximale Verschachtelungstiefe ist erreicht.");
						return false;
					}

					// Removes any old tree row of sNewGroup first, so the insert below gives it
					// exactly one row for this owner.
					DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "MailFolderID=" + sNewGroup.glCInt() + " and Owner=" + sOwner.gsStr2Sql() );

					// The new row gets no FolderTree. The path is left to gbInsertGroupTree, which
					// runs only when exactly one row was inserted.
					string insertStr_S = "Insert tdMailFolderTrees(MailFolderID,Owner)" + " Values($1$,$2$)";
					insertStr_S = StringFunctions.Replace( insertStr_S, "$1$", Conversions.ToString( sNewGroup.glCInt() ), true );
					insertStr_S = StringFunctions.Replace( insertStr_S, "$2$", sOwner.gsStr2Sql(), true );
					//* 1 = Dateneintrag OK

					if ( DataMethods2.glDBExecute( oClientInfo, insertStr_S ) == 1 )
					{
						GroupTreesT.gbInsertGroupTree( oClientInfo, "MailFolderTrees", sGroup, sNewGroup, sMethod.glCInt(), ref sInfo, "Owner=" + sOwner.gsStr2Sql() );
					}

					//mark/sweep und remove folders and trees not needed anymore.
					DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "foldertree is null and Owner=" + sOwner.gsStr2Sql() );

				}
				catch ( Exception ex )
				{
					// The row inserted above is deleted again, so a failed insert leaves no tree
					// row for sNewGroup.
					ProjectData.SetProjectError( ex );
					Exception exception = ex;
					//* Bei Fehler den zuvor angelegten Datensatz wieder löschen
					DataMethods2.glDBDelete( oClientInfo, "tdMailFolderTrees", "MailFolderID=" + sNewGroup.glCInt() + " and Owner=" + sOwner.gsStr2Sql() );
					ProjectData.ClearProjectError();
				}
			}
			// Reached by the move after a rollback, by code "4", and by the insert codes unless
			// the depth check failed, so true does not prove that the tree changed.
			return true;
		}



	}
}
