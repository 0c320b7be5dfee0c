/*
 * Maintains a PDF name tree inside an ABCpdf Doc, by default the EmbeddedFiles tree in the
 * catalog's /Names dictionary, and uses it to attach files and to read back embedded XML invoices.
 * Embedding writes an EmbeddedFile stream, then a Filespec pointing at it, then files that
 * Filespec under its key in the tree and also writes catalog /AF and /PageMode entries. Keys are
 * kept in ordinal order in a B-tree of /Kids and /Names nodes: mlFindNode finds a key or its
 * insertion point while recording the ancestor path, and the insert and removal routines use that
 * path to widen /Limits and split nodes above 20 entries. The tree's object id is resolved lazily
 * through mInitializeId, which creates an empty tree when the catalog has none, so even reading
 * TreeId can change the document. Reading content looks for candidate file names in /AF, then in
 * the tree root, then falls back to scanning every stream object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using WebSupergoo.ABCpdf12;
using WebSupergoo.ABCpdf12.Objects;
using WebSupergoo.ABCpdf12.Atoms;
using System.IO;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Print.PdfDocument
{
    /// <summary>
    /// Holds no copy of the tree's data; every read and write goes straight to moDoc, and the only
    /// thing cached is the root object id.
    /// </summary>
    public class NameTree
    {
        #region Variables
        private Doc moDoc;
        /// <summary>
        /// Object id of the tree root. 0 means not resolved yet; once set it is never reset, which
        /// works because root splits keep the root object and move its content down a level.
        /// </summary>
        private int mlTreeId;
        private string msTreeName;

        /// <summary>
        /// Reads a value of type T from an object id and a path, so mbRemoveNameTreeValue can hand
        /// back a removed value in whatever form the caller asks for.
        /// </summary>
        private delegate T mGetInfoDelegate<T>(int id, string type);
        #endregion

        #region NameTree
        /// <summary>
        /// Defaults to the EmbeddedFiles tree, the one attachments are listed under.
        /// </summary>
        public NameTree(Doc doc)
        {
            moDoc = doc;
            msTreeName = "EmbeddedFiles";
        }

        /// <summary>
        /// Any name under the catalog /Names dictionary may be given. With null, mInitializeId
        /// still creates a tree object but links it nowhere in the catalog.
        /// </summary>
        public NameTree(Doc doc, string sTreeName)
        {
            moDoc = doc;
            msTreeName = sTreeName;
        }
        #endregion

        #region NameTree Attributes
        public string TreeName
        {
            get
            {
                return msTreeName;
            }
        }

        /// <summary>
        /// Reading this may create and link an empty tree, since it goes through mInitializeId.
        /// </summary>
        public int TreeId
        {
            get
            {
                mInitializeId();
                return mlTreeId;
            }
        }

        /// <summary>
        /// Maximum kids per internal node and pairs per leaf. An internal node splits above 20
        /// kids; a leaf splits when its /Names array holds more than 41 entries, that is 21 or more
        /// pairs.
        /// </summary>
        private int lMaxKidCount
        {
            get
            {
                return 20;
            }
        }

        #endregion

        #region NameTree EmbedFile
        /// <summary>
        /// Schema 0 falls into the ZUGFeRD description branch of mEmbedFile.
        /// </summary>
        public void EmbedFile(string sFilePath)
        {
            EmbedFile(sFilePath, 0);
        }
        public void EmbedFile(string sKey, string sXmlContent)
        {
            EmbedFile(sKey, sXmlContent, 0);
        }

        /// <summary>
        /// The content type comes from the extension via msGetContentType and the dates come from
        /// the file system. The full path, not the bare file name, becomes the key and the
        /// attachment name.
        /// </summary>
        public void EmbedFile(string sFilePath, int lSchema)
        {
            FileInfo info = new FileInfo(sFilePath);
            int streamId = mlEmbedFile(info);
            mEmbedFile(streamId, info.FullName, lSchema);
        }
        public void EmbedFile(string sKey, string sXmlContent, int lSchema)
        {
            // The XML text is stored as UTF-8 with type text/xml, and both dates are set to the
            // current UTC time.
            int streamId = mlEmbedFile(Encoding.UTF8.GetBytes(sXmlContent), DateTime.UtcNow, DateTime.UtcNow, "text/xml");
            mEmbedFile(streamId, sKey, lSchema);
        }

        /// <summary>
        /// Schema -1 makes the attachment description equal to the key.
        /// </summary>
        public void EmbedFile(string sKey, byte[] oContent, string sContentType)
        {
            int streamId = mlEmbedFile(oContent, DateTime.UtcNow, DateTime.UtcNow, sContentType);
            mEmbedFile(streamId, sKey, -1);
        }
        #endregion

        #region NameTree ZUGFeRDContent
        /// <summary>
        /// Returns an empty string when no candidate attachment is found.
        /// </summary>
        public string ZUGFeRDContent()
        {
            string sStreamName = null;
            return ZUGFeRDContent(ref sStreamName);
        }

        /// <summary>
        /// sStreamName receives the matching candidate as spelled in the list, not as stored in the
        /// PDF. It is left unchanged when the content comes from the fallback scan or when nothing
        /// is found.
        /// </summary>
        public string ZUGFeRDContent(ref string sStreamName)
        {
            // Each attachment is tested against all three names before moving to the next one, so
            // the document's attachment order, not this list's order, decides which attachment
            // wins.
            string[] sNames = new string[] { "ZUGFeRD-invoice.xml", "factur-x.xml", "xrechnung.xml" };
            return msGetStreamContent(sNames, ref sStreamName);
        }
        #endregion

        #region NameTree Private Initialize
        /// <summary>
        /// Returns true only when it has just created an empty tree. Callers use this to skip the
        /// search: removal has nothing to remove, and insertion writes the first pair straight into
        /// the root's /Names array.
        /// </summary>
        private bool mInitializeId()
        {
            if (mlTreeId != 0)
            {
                return false;
            }

            string treeAccessor = null;
            if (TreeName != null)
            {
                treeAccessor = "/Names*/" + TreeName + ":Ref";
                mlTreeId = moDoc.GetInfoInt(moDoc.Root, treeAccessor);
                if (mlTreeId != 0)
                {
                    return false;
                }
            }
            // The new root starts as an empty leaf with a /Names array and no /Limits; mlFindNode
            // never tests limits on the root.
            mlTreeId = moDoc.AddObject("<</Names []>>");
            if (treeAccessor != null)
                moDoc.SetInfo(moDoc.Root, treeAccessor, mlTreeId);

            return true;
        }
        #endregion

        #region NameTree Private Find Node
        /// <summary>
        /// Ordinal comparison, so keys sort by UTF-16 code unit and case matters: "Z" sorts before
        /// "a". The result is positive when key sorts after the stored text.
        /// </summary>
        private int mlCompareKeys(string key, int nodeId, string path)
        {
            return String.CompareOrdinal(key, moDoc.GetInfo(nodeId, path));
        }

        /// <summary>
        /// Walks down from lNodeId through the last kid at each level (bUpperLimit) or the first
        /// kid, appending each internal node passed to nodePath, and returns the leaf reached with
        /// its pair count in lOutCount. A leaf passed in is returned at once with its pair count.
        /// If the step lands on a leaf with no pairs, or on a zero reference, the walk stops at the
        /// node above it, and lOutCount then holds that node's kid count.
        /// </summary>
        private int mlGetExtremeDescendant(List<int> nodePath, int lNodeId, bool bUpperLimit, ref int lOutCount)
        {
            lOutCount = moDoc.GetInfoInt(lNodeId, "/Kids*:Count");
            if (!(lOutCount > 0))
            {
                // /Names stores key and value flat, so half its length is the pair count: 6
                // entries make 3 pairs.
                lOutCount = DataTypeFunctions.glCInt((object)(moDoc.GetInfoInt(lNodeId, "/Names*:Count") / 2.0));
                return lNodeId;
            }

            while (true)
            {
                // Index lOutCount - 1 is the last kid, because at this point lOutCount holds the
                // current node's kid count.
                int descendant = moDoc.GetInfoInt(lNodeId, bUpperLimit ? "/Kids*[" + (lOutCount - 1).ToString() + "]:Ref" : "/Kids*[0]:Ref");
                int descendantCount = moDoc.GetInfoInt(descendant, "/Kids*:Count");
                if (!(descendantCount > 0))
                {
                    descendantCount = DataTypeFunctions.glCInt((object)(moDoc.GetInfoInt(descendant, "/Names*:Count") / 2.0));
                    if (!(descendantCount > 0))
                    {
                        if (nodePath.Count > 0)
                        {
                            nodePath.RemoveAt(nodePath.Count - 1);
                        }
                        return lNodeId;
                    }
                    else
                    {
                        nodePath.Add(lNodeId);
                        lOutCount = descendantCount;
                        return descendant;
                    }
                }
                else
                {
                    nodePath.Add(lNodeId);
                    lOutCount = descendantCount;
                    lNodeId = descendant;
                }
            }

        }

        /// outIndex = MinValue is reserved so we can distinguish two causes for a not found result.
        private int mlFindNode(List<int> nodePath, int lNodeId, string skey, ref int lOutIndex)
        {
            // The root has no /Limits, so only a non-root node can reject the key outright.
            // Returning 0 means the key lies outside this subtree: int.MinValue says it is above
            // the upper limit, -int.MaxValue says it is below the lower limit, and neither value
            // can arise as ~pos for a real position. Otherwise a found key gives its pair index (0
            // or more), and a missing key gives ~insertPos on the returned node.
            if (lNodeId != mlTreeId)
            {
                if (mlCompareKeys(skey, lNodeId, "/Limits*[1]*:Text") > 0)
                {
                    lOutIndex = int.MinValue;
                    return 0;
                }
                if (mlCompareKeys(skey, lNodeId, "/Limits*[0]*:Text") < 0)
                {
                    lOutIndex = -int.MaxValue;
                    return 0;
                }
            }


            // Internal node: children are visited left to right. Each recursive call finds the
            // leaf, reports the key above that child, or reports it below, and that fixes the gap
            // where the key belongs.
            int count = moDoc.GetInfoInt(lNodeId, "/Kids*:Count");
            if (count > 0)
            {
                // pathBackup lets detours down trackNode or a child be undone, so nodePath can be
                // cut back to its state before this node.
                int pathBackup = nodePath.Count;
                nodePath.Add(lNodeId);
                int trackNode = 0; /// Last node we descended through where upper limit I < key. Note this is target node if we return -count.

                for (int index = count - 1, i = 0; i <= index; i++)
                {
                    int childId = moDoc.GetInfoInt(lNodeId, "/Kids*[" + i.ToString() + "]:Ref");
                    // A zero reference is skipped, so a broken kid entry neither matches nor moves
                    // trackNode.
                    if (childId == 0)
                    {
                        /// dangling reference
                        continue;
                    }
                    int outNodeId = mlFindNode(nodePath, childId, skey, ref lOutIndex);
                    if (outNodeId != 0)
                    {
                        return outNodeId;
                    }
                    // The key is past this child's upper limit; remember the child as the left
                    // neighbour of the gap and keep looking.
                    if (lOutIndex == int.MinValue)
                    {
                        trackNode = childId;
                        continue;
                    }
                    /// We've found where we may add key after this child.

                    if (trackNode != 0)
                    {
                        // Appending to the rightmost leaf of the left neighbour is preferred when
                        // that leaf has room. With gen pairs, ~gen places the key after its last
                        // pair; for example, a leaf with 5 pairs yields lOutIndex ~5 = -6.
                        int gen = 0;
                        int extremeDescendant = mlGetExtremeDescendant(nodePath, trackNode, true, ref gen);
                        if (gen > 0 && gen < lMaxKidCount)
                        {
                            lOutIndex = ~gen;
                            return extremeDescendant;
                        }

                        // The neighbour leaf is full or empty: drop the entries that descent
                        // added, but keep this node on the path for the next descent.
                        nodePath.RemoveRange(pathBackup + 1, nodePath.Count - (pathBackup + 1));
                    }

                    /// So if we're not inserting here, we're inserting into right extreme offspring of child. First find child id.
                    outNodeId = mlGetExtremeDescendant(nodePath, childId, false, ref count);
                    // Otherwise the key is prepended to the leftmost leaf of the child it falls
                    // before; -1 is ~0, the first slot.
                    if (count > 0)
                    {
                        lOutIndex = -1;
                        return outNodeId;
                    }
                    // There is no usable leaf on either side: hand back this internal node with
                    // ~i, so the caller inserts a new one-pair leaf as kid i, ahead of the child.
                    nodePath.RemoveRange(pathBackup, nodePath.Count - pathBackup);
                    lOutIndex = ~i;
                    return lNodeId;
                }

                // The key lies above every child. The same left-neighbour choice applies as in the
                // loop, but there is no right-hand child to fall back on.
                if (trackNode != 0)
                {
                    int gen = 0;
                    int extremeDescendant = mlGetExtremeDescendant(nodePath, trackNode, true, ref gen);
                    if (gen > 0 && gen < lMaxKidCount)
                    {
                        lOutIndex = ~gen;
                        return extremeDescendant;
                    }
                }

                // Final fallback: a new leaf is appended after the last kid, signalled by ~count.
                nodePath.RemoveRange(pathBackup, nodePath.Count - pathBackup);
                lOutIndex = ~count;
                return lNodeId;

            }
            else
            {
                // Leaf: pairs are scanned in order and the first key not less than skey decides.
                // Example: with /Names [(a) x (c) y], key b stops at i = 2 on c and returns ~1,
                // the slot between a and c. Key c returns 1, and key d runs off the end and gets
                // ~2.
                count = moDoc.GetInfoInt(lNodeId, "/Names*:Count");
                int index = count - 1;

                for (int i = 0; i <= index; i += 2)
                {
                    int keyDiff = mlCompareKeys(skey, lNodeId, "/Names*[" + i.ToString() + "]*:Text");
                    if (keyDiff <= 0)
                    {
                        lOutIndex = keyDiff < 0 ? ~(i / 2) : i / 2;
                        return lNodeId;
                    }
                }

                lOutIndex = ~(count / 2);
                return lNodeId;
            }

        }
        #endregion

        #region NameTree Private Update Tree
        /// <summary>
        /// Walks upward from lNodeId, raising /Limits[1] or lowering /Limits[0] to sKey until it
        /// reaches a node that already covers the key; nodePath[lNodePathCount - 1] must be
        /// lNodeId's parent. Stopping early is valid because each ancestor's limits already cover a
        /// child whose limits cover the key.
        /// </summary>
        private void mExtendLimit(List<int> nodePath, int lNodePathCount, int lNodeId, string sKey, bool bUpperLimit)
        {

            while (true)
            {
                if (!(lNodePathCount > 0)) /// This is the first node, and we never updated since we passed it. So it's already been updated.
                {
                    return;
                }

                if (bUpperLimit)
                {
                    if (!(mlCompareKeys(sKey, lNodeId, "/Limits*[1]*:Text") > 0)) /// New key is within existing limits, nothing to do.
                    {
                        return;
                    }
                    moDoc.SetInfo(lNodeId, "/Limits*[1]:Del", ""); /// Must delete only string the whole array can be deleted.
                    // Writing index 1 again after the delete leaves the array as [lower, sKey].
                    moDoc.SetInfo(lNodeId, "/Limits*[1]:Text", sKey);
                }
                else
                {
                    if (!(mlCompareKeys(sKey, lNodeId, "/Limits*[0]*:Text") < 0)) /// New key is within existing limits, nothing to do.
                    {
                        return;
                    }
                    moDoc.SetInfo(lNodeId, "/Limits*[0]:Del", "");
                    moDoc.SetInfo(lNodeId, "/Limits*[0]:Text", sKey);
                }

                // Interlocked.Decrement only lowers the local count here, which yields the
                // parent's position in nodePath.
                lNodeId = nodePath[Interlocked.Decrement(ref lNodePathCount)];
            }
        }

        /// <summary>
        /// Splits lNodeId while it has more than 20 kids, then moves to its parent so the split can
        /// ripple upward; nodePath[lNodePathCount - 1] must be the parent.
        /// </summary>
        private void mSplitInternalNode(List<int> nodePath, int lNodePathCount, int lNodeId)
        {

            while (true)
            {
                int count = moDoc.GetInfoInt(lNodeId, "/Kids*:Count");
                if (!(count > lMaxKidCount))
                {
                    return;
                }

                int newNodeId = moDoc.AddObject("<</Kids [] /Limits []>>");
                /// Round up.
                int midpoint = count - (lMaxKidCount + 1) / 2;
                // midpoint = count - 10, because (20 + 1) / 2 is 10 in integer division. With 21
                // kids, kids 0..10 stay and kids 11..20 move, and the new node's lower limit is
                // the lower limit of its first kid.
                string key = moDoc.GetInfo(lNodeId, "/Kids*[" + midpoint.ToString() + "]*/Limits*[0]");
                moDoc.SetInfo(newNodeId, "/Limits*[]", key);

                /// Make new root?
                if (!(lNodePathCount > 0))
                {
                    // At the root: the root object keeps its id, which the catalog refers to, so
                    // both halves move into two new nodes and the tree grows one level.
                    key = moDoc.GetInfo(lNodeId, "/Kids*[" + (count - 1).ToString() + "]*/Limits*[1]");
                    moDoc.SetInfo(newNodeId, "/Limits*[]", key);
                    int newRootId = moDoc.AddObject("<</Kids [] /Limits []>>");

                    key = moDoc.GetInfo(lNodeId, "/Kids*[0]*/Limits[0]");
                    moDoc.SetInfo(newRootId, "/Limits*[]", key);
                    key = moDoc.GetInfo(lNodeId, "/Kids*[" + (midpoint - 1).ToString() + "]*/Limits*[1]");
                    moDoc.SetInfo(newRootId, "/Limits*[]", key);

                    for (int i = 0, terminal = midpoint - 1; i <= terminal; i++)
                    {
                        key = moDoc.GetInfo(lNodeId, "/Kids*[" + i.ToString() + "]");
                        moDoc.SetInfo(newRootId, "/Kids*[]", key);
                    }

                    for (int i = midpoint, terminal = count - 1; i <= terminal; i++)
                    {
                        key = moDoc.GetInfo(lNodeId, "/Kids*[" + i.ToString() + "]");
                        moDoc.SetInfo(newNodeId, "/Kids*[]", key);
                    }

                    // The old /Kids array is dropped and rebuilt with the two half nodes, left
                    // first to keep key order.
                    moDoc.SetInfo(lNodeId, "/Kids:Del", "");
                    moDoc.SetInfo(lNodeId, "/Kids*[]:Ref", newRootId);
                    moDoc.SetInfo(lNodeId, "/Kids*[]:Ref", newNodeId);
                    return;
                }

                // Non-root: the new node takes over the old upper limit, and the old node's upper
                // limit drops to that of its last remaining kid.
                key = moDoc.GetInfo(lNodeId, "/Limits*[1]");
                moDoc.SetInfo(newNodeId, "/Limits*[]", key);
                key = moDoc.GetInfo(lNodeId, "/Kids*[" + (midpoint - 1).ToString() + "]*/Limits*[1]");
                moDoc.SetInfo(lNodeId, "/Limits*[1]:Del", "");
                moDoc.SetInfo(lNodeId, "/Limits*[1]", key);
                for (int i = midpoint, terminal = count - 1; i <= terminal; i++)
                {
                    key = moDoc.GetInfo(lNodeId, "/Kids*[" + i.ToString() + "]");
                    moDoc.SetInfo(newNodeId, "/Kids*[]", key);
                }
                // Removes count - midpoint entries from the end, exactly the ones copied.
                for (int i = count; i > midpoint; i--)
                {
                    moDoc.SetInfo(lNodeId, "/Kids*[-1]:Del", "");
                }

                // Searches the parent from the end for the split node and sets the new node at
                // index i + 1, just after it. The loop then rechecks the parent, whose kid count
                // has just grown.
                int parentId = nodePath[lNodePathCount - 1];
                count = moDoc.GetInfoInt(parentId, "/Kids*:Count");
                for (int i = count - 1; i >= 0; i--)
                {
                    if (moDoc.GetInfoInt(parentId, "/Kids*[" + i.ToString() + "]:Ref") == lNodeId)
                    {
                        moDoc.SetInfo(parentId, "/Kids*[" + (i + 1).ToString() + "]:Ref", newNodeId);
                        --lNodePathCount;
                        lNodeId = parentId;
                        break;
                    }
                }
            }

        }

        /// <summary>
        /// Splits a leaf once it exceeds 20 pairs. Example: 42 entries (21 pairs) give midpoint 22,
        /// so entries 0..21 (11 pairs) stay and entries 22..41 (10 pairs) move to the new leaf,
        /// whose lower limit is the key at entry 22. For an even count, midpoint is even and lands
        /// on a key.
        /// </summary>
        private void mSplitLeafNode(List<int> nodePath, int lNodeId)
        {
            int count = moDoc.GetInfoInt(lNodeId, "/Names*:Count");
            if (!(count > 2 * lMaxKidCount + 1))
            {
                return;
            }

            int newLeafId = moDoc.AddObject("<</Names [] /Limits []>>");
            // Round up (no. of items = count / 2)
            int midpoint = count - (lMaxKidCount + lMaxKidCount % 2);
            string key = moDoc.GetInfo(lNodeId, "/Names*[" + midpoint.ToString() + "]");
            moDoc.SetInfo(newLeafId, "/Limits*[]", key);

            if (!(nodePath.Count > 0)) /// Split in half.
            {
                // The leaf is the root itself. The root keeps its id and becomes an internal node
                // over two new leaves. count - count % 2 - 2 is the last key, entry 40 in the
                // 42-entry example.
                key = moDoc.GetInfo(lNodeId, "/Names*[" + (count - count % 2 - 2).ToString() + "]");
                moDoc.SetInfo(newLeafId, "/Limits*[]", key);
                // Left-hand leaf: its limits are the first key and entry midpoint - 2, the last
                // key it keeps, and it receives entries 0 through midpoint - 1.
                int newInternalId = moDoc.AddObject("<</Names [] /Limits []>>");

                key = moDoc.GetInfo(lNodeId, "/Names*[0]");
                moDoc.SetInfo(newInternalId, "/Limits*[]", key);
                key = moDoc.GetInfo(lNodeId, "/Names*[" + (midpoint - 2).ToString() + "]");
                moDoc.SetInfo(newInternalId, "/Limits*[]", key);

                for (int i = 0, terminal = midpoint - 1; i <= terminal; i++)
                {
                    key = moDoc.GetInfo(lNodeId, "/Names*[" + i.ToString() + "]");
                    moDoc.SetInfo(newInternalId, "/Names*[]", key);
                }

                for (int i = midpoint, terminal = count - 1; i <= terminal; i++)
                {
                    key = moDoc.GetInfo(lNodeId, "/Names*[" + i.ToString() + "]");
                    moDoc.SetInfo(newLeafId, "/Names*[]", key);
                }

                // Deleting /Names and adding /Kids turns the root from a leaf into an internal
                // node.
                moDoc.SetInfo(lNodeId, "/Names:Del", "");
                moDoc.SetInfo(lNodeId, "/Kids*[]:Ref", newInternalId);
                moDoc.SetInfo(lNodeId, "/Kids*[]:Ref", newLeafId);
                return;
            }

            // Non-root: the same limit hand-over as for internal nodes, with entry midpoint - 2 as
            // the last key kept.
            key = moDoc.GetInfo(lNodeId, "/Limits*[1]");
            moDoc.SetInfo(newLeafId, "/Limits*[]", key);
            key = moDoc.GetInfo(lNodeId, "/Names*[" + (midpoint - 2).ToString() + "]");
            moDoc.SetInfo(lNodeId, "/Limits*[1]:Del", "");
            moDoc.SetInfo(lNodeId, "/Limits*[1]", key);
            for (int i = midpoint, terminal = count - 1; i <= terminal; i++)
            {
                key = moDoc.GetInfo(lNodeId, "/Names*[" + i.ToString() + "]");
                moDoc.SetInfo(newLeafId, "/Names*[]", key);
            }
            for (int i = count; i > midpoint; i--)
            {
                moDoc.SetInfo(lNodeId, "/Names*[-1]:Del", "");
            }

            // After the new leaf is placed beside the old one in the parent, the parent may exceed
            // 20 kids, so splitting continues from there.
            int parentId = nodePath[nodePath.Count - 1];
            count = moDoc.GetInfoInt(parentId, "/Kids*:Count");
            for (int i = count - 1; i >= 0; i--)
            {
                if (moDoc.GetInfoInt(parentId, "/Kids*[" + i.ToString() + "]:Ref") == lNodeId)
                {
                    moDoc.SetInfo(parentId, "/Kids*[" + (i + 1).ToString() + "]:Ref", newLeafId);
                    mSplitInternalNode(nodePath, nodePath.Count - 1, parentId);
                    return;
                }
            }
        }

        /// <summary>
        /// Removes key and returns its value through outV, read by getInfo with the path
        /// "/Names*[n" + namesPathSuffix. Returns false when the tree was just created empty or the
        /// key is absent, and outV is then left untouched.
        /// </summary>
        private bool mbRemoveNameTreeValue<T>(string key, mGetInfoDelegate<T> getInfo, string namesPathSuffix,  ref T outV)
        {
            if (mInitializeId())
            {
                return false;
            }
            List<int> nodePath = new List<int>();
            int index = 0;
            int lNodeId = mlFindNode(nodePath, mlTreeId, key, ref index);
            if (index < 0)
            {
                return false;
            }

            // Deleting the key at 2 * index shifts its value down into the same slot, so the value
            // is read from and deleted at that same index.
            string arrayIndex = (2 * index).ToString();
            string deleteSpec = "/Names*[" + arrayIndex + "]:Del";
            moDoc.SetInfo(lNodeId, deleteSpec, "");
            outV = getInfo(lNodeId, "/Names*[" + arrayIndex + namesPathSuffix);
            moDoc.SetInfo(lNodeId, deleteSpec, "");
            mUpdateNameTreeAfterRemoval(nodePath, lNodeId, index);
            return true;
        }

        /// <summary>
        /// Repairs the tree after one pair has been removed from leaf lNodeId at pair position
        /// lIndex. It unlinks emptied nodes and tightens /Limits on ancestors when a subtree's
        /// first or last key has changed.
        /// </summary>
        private void mUpdateNameTreeAfterRemoval(List<int> nodePath, int lNodeId, int lIndex)
        {
            int pathCount = nodePath.Count;
            int oldNode = lNodeId;
            // Number of pairs left in the leaf after the removal.
            int count = DataTypeFunctions.glCInt((object)(moDoc.GetInfoInt(lNodeId, "/Names*:Count") / 2.0));

            /// If the leaf node has only one entry and is being emptied, we need to remove the node.
            if (!(count > 0))
            {
                // Climbs while each parent loses its only kid. It stops at the first parent that
                // still has others, with count holding that parent's kid count before the delete.
                while (pathCount > 0)
                {
                    oldNode = lNodeId;
                    lNodeId = nodePath[Interlocked.Decrement(ref pathCount)];
                    count = moDoc.GetInfoInt(lNodeId, "/Kids*:Count");
                    string arrayIndex = null;
                    lIndex = 0;
                    // Finds oldNode's slot in the parent; lIndex ends as that slot, or as count
                    // when oldNode is absent.
                    for (int terminal = count - 1; lIndex <= terminal; lIndex++)
                    {
                        arrayIndex = lIndex.ToString();
                        if (moDoc.GetInfoInt(lNodeId, "/Kids*[" + arrayIndex + "]:Ref") == oldNode)
                        {
                            break;
                        }
                    }

                    /// Dangling reference can cause this.
                    if (!(lIndex < count))
                    {
                        return;
                    }

                    moDoc.SetInfo(lNodeId, "/Kids*[" + arrayIndex + "]:Del", "");
                    if (count > 1)
                    {
                        break;
                    }
                }

                /// If count is zero now we are removing the last item from the name tree - admittedly unlikely.
                if (lNodeId != mlTreeId && (lIndex <= 0 || !(lIndex + 1 < count)))
                {
                    // The removed kid was first or last in a non-root parent, so that parent's
                    // limit changes. The new bound comes from the leftmost leaf (first kid
                    // removed) or rightmost leaf (last kid removed) of what remains. Example: in
                    // kids [A, B, C] with A removed, lIndex is 0 and the lower limit is taken from
                    // B's leftmost leaf.
                    nodePath.RemoveRange(pathCount, nodePath.Count - pathCount);
                    oldNode = mlGetExtremeDescendant(nodePath, lNodeId, lIndex > 0, ref count);
                    if (oldNode == lNodeId || !(count > 0))
                    {
                        return;
                    }
                    count = DataTypeFunctions.glCInt((object)(moDoc.GetInfoInt(oldNode, "/Names*:Count") / 2.0));
                    if (!(count > 0))
                    {
                        return;
                    }
                    // lIndex is set to that leaf's pair count so the upper-limit branch below
                    // reads its last key.
                    if (lIndex > 0)
                    {
                        lIndex = count;
                    }
                }
            }

            // The root carries no limits to update.
            if (lNodeId == mlTreeId)
            {
                return;
            }

            string key;

            // First pair removed: the leaf's new first key becomes the lower limit of lNodeId and
            // of each ancestor reached through first kids.
            if (!(lIndex > 0))
            {
                key = moDoc.GetInfo(oldNode, "/Names*[0]*:Text");
                do
                {
                    moDoc.SetInfo(lNodeId, "/Limits*[0]:Del", "");
                    moDoc.SetInfo(lNodeId, "/Limits*[0]:Text", key);
                    if (!(pathCount > 0))
                    {
                        break; /// No ancestor to update, just leave this node.
                    }
                    oldNode = lNodeId;
                    lNodeId = nodePath[Interlocked.Decrement(ref pathCount)];

                } while (lNodeId != mlTreeId && moDoc.GetInfoInt(lNodeId, "/Kids*[0]:Ref") == oldNode); /// Update all ancestors for which this node is a first child without being root.
            }
            else if (!(lIndex < count))
            {
                // Last pair removed: lIndex equals the remaining pair count, so entry 2 * (lIndex
                // - 1) is the new last key. Example: leaf [a, b, c] losing c has lIndex 2 and
                // count 2, and entry 2 is now b.
                key = moDoc.GetInfo(oldNode, "/Names*[" + (2 * (lIndex - 1)).ToString() + "]*:Text");
                do
                {
                    moDoc.SetInfo(lNodeId, "/Limits*[1]:Del", "");
                    moDoc.SetInfo(lNodeId, "/Limits*[1]:Text", key);
                    if (!(pathCount > 0))
                    {
                        break; /// No ancestor to update, just leave this node.
                    }
                    oldNode = lNodeId;
                    lNodeId = nodePath[Interlocked.Decrement(ref pathCount)];

                } while (lNodeId != mlTreeId && moDoc.GetInfoInt(lNodeId, "/Kids*[-1]:Ref") == oldNode); /// Update all ancestors for which this node is a final child without being root.
            }
        }

        /// <summary>
        /// Inserts or overwrites sKey. sAddNamesPath appends to a /Names array and sNamesPathSuffix
        /// completes an indexed /Names path; both choose how lValue is typed.
        /// </summary>
        private void mSetNameTreeValue(string sKey, int lValue, string sAddNamesPath, string sNamesPathSuffix)
        {
            if (mInitializeId())
            {
                // Fresh tree: the root is an empty leaf, so the first pair is appended directly
                // with no limits to maintain.
                moDoc.SetInfo(mlTreeId, "/Names*[]:Text", sKey);
                moDoc.SetInfo(mlTreeId, sAddNamesPath, lValue);
            }
            else
            {
                string arrayIndex;
                List<int> nodePath = new List<int>();
                int index = 0;
                int lNodeId = mlFindNode(nodePath, mlTreeId, sKey, ref index);
                int newLeafId;
                if (!(index < 0)) /// Overwrite.
                {
                    // The key is present: only the value at the odd slot 2 * index + 1 is
                    // replaced, so the limits stay valid.
                    arrayIndex = (2 * index + 1).ToString();
                    moDoc.SetInfo(lNodeId, "/Names*[" + arrayIndex + "]:Del", "");
                    moDoc.SetInfo(lNodeId, "/Names*[" + arrayIndex + sNamesPathSuffix, lValue);
                }
                else
                {
                    // Decodes the insertion slot; for example, ~(-2) is 1.
                    index = ~index;
                    // No /Kids means mlFindNode returned a leaf.
                    if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(moDoc.GetInfo(lNodeId, "/Kids")))
                    {
                        arrayIndex = (2 * index).ToString();
                        // The value is placed first and the key then at the same index, which
                        // pushes the value one slot right so the pair reads key, value. With index
                        // 1 the key lands at entry 2 and the value at entry 3.
                        moDoc.SetInfo(lNodeId, "/Names*[" + arrayIndex + sNamesPathSuffix, lValue);
                        moDoc.SetInfo(lNodeId, "/Names*[" + arrayIndex + "]:Text", sKey);
                        // Only an insert at pair 0 can lower the lower limit, and any other
                        // position can at most raise the upper one, hence index > 0 picks the
                        // bound.
                        mExtendLimit(nodePath, nodePath.Count, lNodeId, sKey, index > 0);
                        mSplitLeafNode(nodePath, lNodeId);
                    }
                    else
                    {
                        // An internal node was returned: the key gets a new one-pair leaf whose
                        // two limits are both the key, placed at kid position index.
                        newLeafId = moDoc.AddObject("<</Names [] /Limits []>>");
                        moDoc.SetInfo(newLeafId, "/Names*[]:Text", sKey);
                        moDoc.SetInfo(newLeafId, sAddNamesPath, lValue);
                        moDoc.SetInfo(newLeafId, "/Limits*[]:Text", sKey);
                        moDoc.SetInfo(newLeafId, "/Limits*[]:Text", sKey);

                        moDoc.SetInfo(lNodeId, "/Kids*[" + index.ToString() + "]:Ref", newLeafId);

                        mExtendLimit(nodePath, nodePath.Count, lNodeId, sKey, index > 0);
                        mSplitInternalNode(nodePath, nodePath.Count - 1, lNodeId);
                    }

                }
            }

        }

        /// <summary>
        /// Stores an object reference, which is how each file key points at its Filespec.
        /// </summary>
        private void mSetNameTreeId(string sKey, int lValue)
        {
            mSetNameTreeValue(sKey, lValue, "/Names*[]:Ref", "]:Ref");
        }
        #endregion

        #region NameTree Private Embed File
        /// <summary>
        /// Reads the whole file into memory. A file with no extension has an empty Extension and so
        /// gets no content type.
        /// </summary>
        private int mlEmbedFile(FileInfo info)
        {
            return mlEmbedFile(File.ReadAllBytes(info.FullName), info.LastWriteTimeUtc, info.CreationTimeUtc, msGetContentType(info.Extension));
        }

        private int mlEmbedFile(byte[] buffer, DateTime dtModDate, DateTime dtCreationDate, string sContentType)
        {
            // Creates an empty stream object first, then loads buffer into it through its
            // StreamObject.
            int streamId = moDoc.AddObject("<<>>stream" + StringFunctions.vbCrLf() + "endstream" + StringFunctions.vbCrLf());
            StreamObject obj = (StreamObject)moDoc.ObjectSoup[streamId];
            obj.SetData(buffer);
            // Streams of 64 bytes or less are left as they are.
            if (buffer.Length > 64)
                moDoc.GetInfo(streamId, "Compress"); /// If stream isn't already compressed, compress it.
            moDoc.SetInfo(streamId, "/Type:Name", "EmbeddedFile");
            moDoc.SetInfo(streamId, "/Subtype:Name", sContentType);
            // /Params holds the byte count of buffer and the two dates; the fallback search in
            // msGetStreamContent requires ModDate to be present.
            moDoc.SetInfo(streamId, "/Params/Size:Num", buffer.Length);
            moDoc.SetInfo(streamId, "/Params/ModDate:Text", dtModDate);
            moDoc.SetInfo(streamId, "/Params/CreationDate:Text", dtCreationDate);

            return streamId;
        }

        /// <summary>
        /// Wraps an embedded stream in a Filespec, files it under sKey in the tree, and writes
        /// attachment entries into the catalog. /F and /UF both carry sKey and both /EF entries
        /// point at the same stream, so a lookup through either key finds the data.
        /// </summary>
        private void mEmbedFile(int lStreamId, string sKey, int lSchema)
        {
            int refId = moDoc.AddObject("<</Type /Filespec>>");
            moDoc.SetInfo(refId, "/AFRelationship:Name", "Alternative");
            moDoc.SetInfo(refId, "/F:Text", sKey);
            moDoc.SetInfo(refId, "/UF:Text", sKey);
            moDoc.SetInfo(refId, "/EF/F:Ref", lStreamId);
            moDoc.SetInfo(refId, "/EF/UF:Ref", lStreamId);

            mSetNameTreeId(sKey, refId);

            // To be safe also add to document catalog
            moDoc.SetInfo(moDoc.Root, "/PageMode:Name", "UseAttachments");
            // Every call writes catalog /AF index 0, where mlGetStreamId's /AF scan looks for
            // attachments.
            moDoc.SetInfo(moDoc.Root, "/AF[0]/F:Text", sKey);
            moDoc.SetInfo(moDoc.Root, "/AF[0]/UF:Text", sKey);
            moDoc.SetInfo(moDoc.Root, "/AF[0]/EF/F:Ref", lStreamId);
            moDoc.SetInfo(moDoc.Root, "/AF[0]/EF/UF:Ref", lStreamId);
            moDoc.SetInfo(moDoc.Root, "/AF[0]/AFRelationship:Name", "Alternative");
            moDoc.SetInfo(moDoc.Root, "/AF[0]:Ref", refId);

            // lSchema picks the description: -1 uses the key, 3 or 7 and 5 select fixed invoice
            // descriptions, and any other value gives the ZUGFeRD one.
            string sDescription = null;
            if (lSchema == -1)
            {
                sDescription = sKey;
            }
            else if (lSchema == 3 || lSchema == 7)
            {
                sDescription = "Factur-X Invoice";
            }
            else if (lSchema == 5)
            {
                sDescription = "XRechnung Rechnung";
            }
            else
            {
                sDescription = "ZUGFeRD Invoice";
            }

            moDoc.SetInfo(moDoc.Root, "/AF[0]/Desc:Text", sDescription);
        }
        #endregion

        #region NameTree Private Get Stream Content
        /// <summary>
        /// Maps a file extension, with or without its leading dot, case-insensitively to a MIME
        /// type. Unlisted extensions, including an empty one, give null.
        /// </summary>
        private string msGetContentType(string sExtension)
        {
            if (sExtension != null)
                sExtension = sExtension.TrimStart('.');

            if (sExtension.Equals("xml", StringComparison.OrdinalIgnoreCase))
                return "text/xml";
            else if (sExtension.Equals("pdf", StringComparison.OrdinalIgnoreCase))
                return "application/pdf";
            else if (sExtension.Equals("swf", StringComparison.OrdinalIgnoreCase))
                return "application/x-shockwave-flash";
            else if (sExtension.Equals("wmv", StringComparison.OrdinalIgnoreCase))
                return "video/x-ms-wmv";
            else if (sExtension.Equals("mpg", StringComparison.OrdinalIgnoreCase))
                return "video/mpeg";
            else if (sExtension.Equals("avi", StringComparison.OrdinalIgnoreCase))
                return "video/avi";
            else return null;
        }

        /// <summary>
        /// Returns the id of the embedded stream whose name matches any entry of sNames, or 0.
        /// Catalog /AF entries are checked first, comparing /F case-insensitively, and the tree
        /// second.
        /// </summary>
        private int mlGetStreamId(string[] sNames, ref string sStreamName)
        {
            int count = moDoc.GetInfoInt(moDoc.Root, "/AF*:Count");
            int terminal = count - 1;
            for (int i = 0; i <= terminal; i++)
            {
                string afPath = "/AF[" + i.ToString() + "]/F:Text";
                string sFilename = moDoc.GetInfo(moDoc.Root, afPath);
                foreach (string sName in sNames)
                {
                    if (string.Equals(sName, sFilename, StringComparison.InvariantCultureIgnoreCase))
                    {
                        int streamId = moDoc.GetInfoInt(moDoc.Root, "/AF[" + i.ToString() + "]/EF/F:Ref");
                        // EF/UF is the fallback when EF/F holds no reference.
                        if (streamId == 0)
                            streamId = moDoc.GetInfoInt(moDoc.Root, "/AF[" + i.ToString() + "]/EF/UF:Ref");
                        if (streamId > 0)
                        {
                            sStreamName = sName;
                            return streamId;
                        }
                    }
                }

            }

            // TreeId may create an empty tree if none exists. Only the root object's own /Names
            // array is read here, two entries per pair.
            int namesId = TreeId;
            count = moDoc.GetInfoInt(namesId, "/Names*:Count");
            int terminalii = count - 2;
            for (int i = 0; i <= terminalii; i += 2)
            {
                string sName = moDoc.GetInfo(namesId, "/Names[" + i.ToString() + "]:Text");
                string sDescName = moDoc.GetInfo(namesId, "/Names[" + (i + 1).ToString() + "]:Text");
                foreach (string sTempName in sNames)
                {
                    // A pair matches on its key, or when its value's text contains a candidate
                    // name. The value is a Filespec reference, and its /EF entry gives the stream.
                    if (string.Equals(sTempName, sName, StringComparison.InvariantCultureIgnoreCase) || (!string.IsNullOrEmpty(sDescName) && sDescName.IndexOf(sTempName, 0, StringComparison.InvariantCultureIgnoreCase) > -1))
                    {
                        int streamId = moDoc.GetInfoInt(namesId, "/Names[" + (i + 1).ToString() + "]:Ref");
                        int innerStreamId = moDoc.GetInfoInt(streamId, "/EF/F:Ref");
                        if (innerStreamId == 0)
                            innerStreamId = moDoc.GetInfoInt(streamId, "/EF/UF:Ref");
                        if (innerStreamId > 0)
                        {
                            sStreamName = sTempName;
                            return innerStreamId;
                        }
                    }
                }
            }

            return 0;
        }

        private string msGetStreamContent(string[] sNames)
        {
            string sName = null;
            return msGetStreamContent(sNames, ref sName);
        }

        private string msGetStreamContent(string[] sNames, ref string sStreamName)
        {
            StreamObject obj = null;
            int streamId = mlGetStreamId(sNames, ref sStreamName);
            if (streamId > 0)
                obj = moDoc.ObjectSoup[streamId] as StreamObject;

            /// We didn't find it by filename
            /// With XRechnung, also find ZUGFeRD.xml
            if (obj == null)
            {
                // Fallback when no name matched: walks the object soup from the highest index down
                // and stops at the first live stream marked as an EmbeddedFile with a ModDate and
                // an XML subtype.
                int terminal = moDoc.ObjectSoup.Count - 1;
                for (int i = terminal; i >= 0; i += -1)
                {
                    obj = moDoc.ObjectSoup[i] as StreamObject;
                    if (obj != null && obj.Alive)
                    {
                        int objId = obj.ID;
                        // '#2F' is the PDF name escape for '/', so this subtype test matches the
                        // name written for text/xml.
                        if (string.Equals(moDoc.GetInfo(objId, "/Type"), "/EmbeddedFile") && !string.IsNullOrEmpty(moDoc.GetInfo(objId, "/Params/ModDate")) && string.Equals(moDoc.GetInfo(objId, "/Subtype"), "/text#2Fxml", StringComparison.InvariantCultureIgnoreCase))
                        {
                            break;
                        }
                    }
                }
                
            }

            if (obj != null)
            {
                // Decompress works on the stream object itself, so after a read the stream stays
                // decompressed in the document.
                if (obj.Compressed)
                    obj.Decompress();
                // The bytes are decoded as UTF-8 whatever encoding the XML declares.
                return Encoding.UTF8.GetString(obj.GetData());
            }
            else
                return string.Empty;
        }
        #endregion
    }
}
