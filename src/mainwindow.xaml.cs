/*
 * Hosts a tabbed WPF code editor: NewFile creates a TabItem and a TextEditor for each document,
 * stores the pair in the editors table, and picks a lexer from the LangItems table by language
 * index or by file extension. Editor events lead to UpdateControls, which refreshes menus,
 * toolbar, status bar and the caret position in the class and method combo boxes. On a reparse
 * they also lead to UpdateCodeWindows, which rebuilds the code explorer, the error list and the
 * combos from the Roslyn document behind a RoslynParser. The updateCount counter lets the combo
 * handler tell a caret-driven selection from a user's choice. Window_Loaded must run before any
 * file is opened, because it creates globalSettings and references, locates the Schemes and Text
 * folders, and builds the menus and file filters.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using Microsoft.Win32;

using QWhale.Editor.Wpf;
using QWhale.Syntax;
using QWhale.Syntax.Lexer;
using QWhale.Syntax.Parsers;

using QWhale.Syntax.Parsers.Roslyn;
using QWhale.Syntax.Parsers.Roslyn.CodeCompletion;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using ACS = Microsoft.CodeAnalysis.CSharp;
using CS = Microsoft.CodeAnalysis.CSharp.Syntax;
using AVB = Microsoft.CodeAnalysis.VisualBasic;
using VB = Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace SyntaxEditor_WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Mirrors the declarations of a Roslyn syntax tree in a WPF TreeView and keeps the user's
        /// view across rebuilds. Before a rebuild it records the dotted header paths of the
        /// expanded, selected and first items; afterwards it looks the same paths up among the new
        /// items. Nothing happens until a TreeView is assigned through ExplorerTree.
        /// </summary>
        public class SampleExplorer
        {
            /// <summary>
            /// Null until ExplorerTree is set, and UpdateExplorer returns at once while it is null.
            /// BeforeRefresh and AfterRefresh read only this tree, not the TreeView passed to
            /// BuildSyntaxTree.
            /// </summary>
            private TreeView explorer;

            public SampleExplorer()
            { 
            }

            /// <summary>
            /// Full path of the item selected before a rebuild, or empty when nothing was selected;
            /// AfterRefresh compares it with each new item's path.
            /// </summary>
            private string selectedNode = string.Empty;
            /// <summary>
            /// Full path of the first top-level item before a rebuild, or empty when no container
            /// for it could be found.
            /// </summary>
            private string topNode = string.Empty;

            /// <summary>
            /// Adds the path of each expanded item and descends only into expanded items, so an
            /// expanded item below a collapsed parent is not recorded and comes back collapsed. For
            /// headers A (expanded) holding B (collapsed) holding C (expanded), the list gets only
            /// "A".
            /// </summary>
            private void BeforeRefresh(ArrayList list, ItemCollection nodes)
            {
                foreach (TreeViewItem node in nodes)
                {
                    if (node.IsExpanded)
                    {
                        list.Add(GetFullPath(node));
                        BeforeRefresh(list, node.Items);
                    }
                }
            }

            private void BeforeRefresh(ArrayList list)
            {
                // ContainerFromIndex returns null while no container exists for index 0, for
                // example before layout or on an empty tree, and topNode then becomes empty.
                TreeViewItem node = this.explorer.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
                this.topNode = (node != null) ? GetFullPath(node) : string.Empty;

                // The cast works because BuildNode adds TreeViewItem objects directly, so the
                // selected item is itself a TreeViewItem.
                this.selectedNode = explorer.SelectedItem != null ? GetFullPath((TreeViewItem)explorer.SelectedItem) : string.Empty;

                // The list is cleared so the same ArrayList can be passed again without keeping
                // stale paths.
                list.Clear();
                BeforeRefresh(list, this.explorer.Items);
            }

            /// <summary>
            /// Checks each level before going deeper. It first compares the direct items with the
            /// target by reference, then expands each child that has items, recurses into it, and
            /// collapses it again when the target was not found there. On success the branch
            /// leading to the target stays expanded, and the target is selected, scrolled into view
            /// and focused.
            /// </summary>
            private bool ExpandAndSelectItem(ItemsControl container, object itemToSelect)
            {
                foreach (object i in container.Items)
                {
                    if (i == itemToSelect)
                    {
                        // ContainerFromItem gives null when no container has been generated for
                        // the item yet; such a match is passed over and the search goes on.
                        TreeViewItem item = container.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                        if (item != null)
                        {
                            item.IsSelected = true;
                            item.BringIntoView();
                            item.Focus();

                            return true;
                        }
                    }
                }

                foreach (object i in container.Items)
                {
                    TreeViewItem item = container.ItemContainerGenerator.ContainerFromItem(i) as TreeViewItem;
                    if (item != null && item.Items.Count > 0)
                    {
                        // The previous state is kept so that a branch opened only for the search
                        // is put back as it was when the target is not inside it.
                        bool expanded = item.IsExpanded;
                        item.IsExpanded = true;
                        if (!ExpandAndSelectItem(item, itemToSelect))
                            item.IsExpanded = expanded;
                        else
                            return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Visits every new item, not only expanded ones. The first item whose path equals the
            /// saved selection or top path is handed back through the ref arguments. Any item that
            /// has children and whose path is in the saved list is expanded. With duplicate paths,
            /// all such items are expanded, but only the first one counts as the selection or the
            /// top item.
            /// </summary>
            private void AfterRefresh(ArrayList list, ItemCollection nodes, ref TreeViewItem selNode, ref TreeViewItem tNode)
            {
                foreach (TreeViewItem node in nodes)
                {
                    string path = GetFullPath(node);

                    // Once selNode is set, the null test stops later items with the same path from
                    // replacing it.
                    if (selNode == null && path == selectedNode)
                        selNode = node;

                    if (tNode == null && path == topNode)
                        tNode = node;

                    if (node.Items.Count > 0)
                    {
                        // ArrayList.IndexOf compares the strings by value, so this is a linear
                        // search for each item.
                        if (list.IndexOf(path) >= 0)
                        {
                            node.IsExpanded = true;
                        }
                    }
                    AfterRefresh(list, node.Items, ref selNode, ref tNode);
                }
            }

            /// <summary>
            /// The parent is found through the logical tree, which holds an item from the moment
            /// it is added to Items, before WPF lays it out.
            /// </summary>
            private TreeViewItem GetParentItem(TreeViewItem item)
            {
                DependencyObject parent = LogicalTreeHelper.GetParent(item);
                while (parent != null)
                {
                    // Top-level items have the TreeView as their logical parent, which is not a
                    // TreeViewItem. The loop therefore climbs to the top of the logical tree and
                    // returns null, unless an outer TreeViewItem holds the tree.
                    if (parent is TreeViewItem)
                        return (TreeViewItem)parent;
                    parent = LogicalTreeHelper.GetParent(parent);
                }
                return null;
            }

            /// <summary>
            /// Joins the headers from the top-level ancestor down to the node with dots: an item
            /// with header C under B under A yields "A.B.C". These paths serve only as keys for
            /// restoring state, so they must be built the same way before and after a rebuild.
            /// </summary>
            private string GetFullPath(TreeViewItem node)
            {
                if (node == null)
                    throw new ArgumentNullException();

                // Convert.ToString turns a null header into an empty string.
                string path = Convert.ToString(node.Header);

                TreeViewItem parent = GetParentItem(node);
                while (parent != null)
                {
                    path = parent.Header + "." + path;
                    parent = GetParentItem(parent);
                }

                return path;
            }

            /// <summary>
            /// Restores the state saved by BeforeRefresh once the tree has been rebuilt: first the
            /// expansion of recorded branches (done during the recursive walk), then the selection,
            /// then the top item.
            /// </summary>
            private void AfterRefresh(ArrayList list)
            {
                TreeViewItem topNodeItem = null;
                TreeViewItem selectionNode = null;
                AfterRefresh(list, explorer.Items, ref selectionNode, ref topNodeItem);

                // The selection is found by a reference search from the root, which also expands
                // the item's ancestors and focuses the item.
                if (selectionNode != null)
                    ExpandAndSelectItem(explorer, selectionNode);
                if (topNodeItem != null)
                    topNodeItem.IsExpanded = true;
            }

            /// <summary>
            /// Image list indexes
            /// </summary>
            private const int cDotImage = 0;
            private const int cEnumFieldImage = 1;
            internal const int cNameSpaceImage = 2;
            private const int cClassImage = 3;
            private const int cConstImage = 4;
            private const int cDelegateImage = 5;
            private const int cEnumImage = 6;
            private const int cEventImage = 7;
            private const int cFieldImage = 8;
            private const int cInterfaceImage = 9;
            private const int cMethodImage = 10;
            private const int cPropImage = 11;
            private const int cStructImage = 12;

            private const int cImageDelta = 10;

            /// <summary>
            /// Returns cDotImage when not scoped and cImageDelta otherwise. Callers add it to an
            /// index and pass index &gt; cNameSpaceImage, so every kind except the dot, enum field
            /// and namespace images is offset by 10; a class, 3, becomes 13.
            /// </summary>
            public static int ScopeImageIndex(SyntaxNode node, bool isScopedImage)
            {
                if (!isScopedImage)
                    return cDotImage;

                return cImageDelta;
            }

            /// <summary>
            /// For the Visual Basic nodes handled here, the C# Kind() extension reports its default
            /// value, SyntaxKind.None, so any other value marks a C# node. Everything else is
            /// treated as Visual Basic.
            /// </summary>
            private static bool _IsCSharpNode(SyntaxNode snode)
            {
                return snode.Kind() != default(ACS.SyntaxKind);
            }

            /// <summary>
            /// Entry point used by FillClasses and FillMethods. It returns whether a node's kind is
            /// shown and sets index to its base image index, or to -1 when the kind is not shown.
            /// </summary>
            public static bool IsValidNode(SyntaxNode snode, out int index)
            {
                bool IsCSharp = _IsCSharpNode(snode);
                // Non-C# nodes are read through RawKind as Visual Basic kinds.
                bool res = IsCSharp ? SampleExplorer.IsValidNode(snode.Kind(), out index) :
                        SampleExplorer.IsValidNode((AVB.SyntaxKind)snode.RawKind, out index);
                return res;
            }

            /// <summary>
            /// Maps the C# kinds that get their own explorer item to base image indexes. Several
            /// kinds share an image: constructors, destructors and methods all give cMethodImage,
            /// and indexers share the property image. Every other kind, EventFieldDeclaration
            /// included, returns false with index -1.
            /// </summary>
            public static bool IsValidNode(ACS.SyntaxKind nodeType, out int index)
            {
                bool Result = false;
                switch (nodeType)
                {
                    // The compilation unit is accepted with the dot image, so it becomes the
                    // single top-level item and every shown declaration nests below it.
                    case ACS.SyntaxKind.CompilationUnit:
                        Result = true;
                        index = cDotImage;
                        break;
                    case ACS.SyntaxKind.EnumDeclaration:
                        Result = true;
                        index = cEnumImage;
                        break;
                    case ACS.SyntaxKind.ClassDeclaration:
                        Result = true;
                        index = cClassImage;
                        break;
                    case ACS.SyntaxKind.DelegateDeclaration:
                        Result = true;
                        index = cDelegateImage;
                        break;
                    case ACS.SyntaxKind.MethodDeclaration:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case ACS.SyntaxKind.ConstructorDeclaration:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case ACS.SyntaxKind.InterfaceDeclaration:
                        Result = true;
                        index = cInterfaceImage;
                        break;
                    case ACS.SyntaxKind.NamespaceDeclaration:
                        Result = true;
                        index = cNameSpaceImage;
                        break;
                    case ACS.SyntaxKind.UsingDirective:
                        Result = true;
                        index = cNameSpaceImage;
                        break;
                    case ACS.SyntaxKind.StructDeclaration:
                        Result = true;
                        index = cStructImage;
                        break;
                    case ACS.SyntaxKind.EventDeclaration:
                        Result = true;
                        index = cEventImage;
                        break;
                    case ACS.SyntaxKind.FieldDeclaration:
                        Result = true;
                        index = cFieldImage;
                        break;
                    case ACS.SyntaxKind.PropertyDeclaration:
                        Result = true;
                        index = cPropImage;
                        break;
                    case ACS.SyntaxKind.IndexerDeclaration:
                        Result = true;
                        index = cPropImage;
                        break;
                    case ACS.SyntaxKind.DestructorDeclaration:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case ACS.SyntaxKind.EventFieldDeclaration:
                        Result = false;
                        index = -1;
                        break;
                    default:
                        Result = false;
                        index = -1;
                        break;
                }

                return Result;
            }

            /// <summary>
            /// Visual Basic counterpart, keyed on block kinds, so a shown item's Tag is the whole
            /// block and its SpanStart is where the block begins. Kinds without a case return false
            /// with -1.
            /// </summary>
            private static bool IsValidNode(AVB.SyntaxKind nodeType, out int index)
            {
                bool Result = false;
                switch (nodeType)
                {
                    case AVB.SyntaxKind.CompilationUnit:
                        Result = true;
                        index = cDotImage;
                        break;
                    case AVB.SyntaxKind.FieldDeclaration:
                        Result = true;
                        index = cFieldImage;
                        break;
                    case AVB.SyntaxKind.ClassBlock:
                        Result = true;
                        index = cClassImage;
                        break;
                    case AVB.SyntaxKind.SubBlock:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case AVB.SyntaxKind.FunctionBlock:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case AVB.SyntaxKind.ConstructorBlock:
                        Result = true;
                        index = cMethodImage;
                        break;
                    case AVB.SyntaxKind.InterfaceBlock:
                        Result = true;
                        index = cInterfaceImage;
                        break;
                    case AVB.SyntaxKind.NamespaceBlock:
                        Result = true;
                        index = cNameSpaceImage;
                        break;
                    case AVB.SyntaxKind.ImportsStatement:
                        Result = true;
                        index = cNameSpaceImage;
                        break;
                    case AVB.SyntaxKind.StructureBlock:
                        Result = true;
                        index = cStructImage;
                        break;
                    case AVB.SyntaxKind.EnumBlock:
                        Result = true;
                        index = cEnumImage;
                        break;
                    case AVB.SyntaxKind.EventBlock:
                        Result = true;
                        index = cEventImage;
                        break;
                    case AVB.SyntaxKind.PropertyBlock:
                        Result = true;
                        index = cPropImage;
                        break;
                    // A module block is not shown, but BuildNode still walks into it, so the
                    // members of a module appear at the level where the module would have been.
                    case AVB.SyntaxKind.ModuleBlock:
                        Result = false;
                        index = -1;
                        break;
                    default:
                        Result = false;
                        index = -1;
                        break;
                }

                return Result;
            }

            private bool IsNodeExist(ItemCollection nodes, string nodeName)
            {
                foreach (TreeViewItem node in nodes)
                {
                    if (node.Header.ToString() == nodeName)
                        return true;

                    if (IsNodeExist(node.Items, nodeName))
                        return true;
                }
                return false;
            }


            private bool IsCSharpNode(SyntaxNode snode)
            {
                return snode.Kind() != default(ACS.SyntaxKind);
            }

            /// <summary>
            /// Adds an item for each node that IsValidNode accepts, with the header "&lt;kind&gt; :
            /// &lt;name&gt;", and nests that node's children below it. A rejected node adds
            /// nothing, and its children go into the caller's collection instead. For C#, a using
            /// directive and a class under the compilation unit therefore become sibling items
            /// under the compilation unit's item.
            /// </summary>
            private void BuildNode(ItemCollection nodes, SyntaxNode snode)
            {
                TreeViewItem node = null;
                int index = -1;
                bool IsCSharp = IsCSharpNode(snode);
                bool IsValid = IsCSharp ? IsValidNode(snode.Kind(), out index)
                        : IsValidNode((AVB.SyntaxKind)snode.RawKind, out index);
                if (IsValid)
                {
                    // The name lookup is split by language: BuildUtils for C#, VbBuildUtils for
                    // Visual Basic.
                    string nodeName = IsCSharp ? BuildUtils.GetNodeName(snode) :  VbBuildUtils.GetNodeName(snode);
                    string name = IsCSharp ? snode.Kind().ToString() + " : " + nodeName : 
                        ((AVB.SyntaxKind)snode.RawKind).ToString() + " : " + nodeName;
                    node = new TreeViewItem();
                    node.Name = nodeName.Replace(".","");
                    nodes.Add(node);
                    node.Header = name;
                    index = index + ScopeImageIndex(snode, index > cNameSpaceImage);
                    // The syntax node is kept in Tag; MoveToContext reads it back to place the
                    // caret at the node's SpanStart.
                    node.Tag = snode;
                }
                // The recursion covers the whole tree, statements and expressions inside members
                // included. Their kinds are rejected, so they are walked but never shown.
                foreach (SyntaxNode child in snode.ChildNodes())
                    BuildNode(node != null ? node.Items : nodes, child);
            }

            /// <summary>
            /// Rebuilds the whole tree on each call. The state is captured before Clear and
            /// restored in finally, so it is put back even when building throws. With a null tree
            /// the view is only emptied.
            /// </summary>
            private void BuildSyntaxTree(SyntaxTree tree, TreeView treeView)
            {
                ArrayList saveState = new ArrayList();
                BeforeRefresh(saveState);
                try
                {
                    treeView.Items.Clear();

                    if (tree != null)
                    {
                        BuildNode(treeView.Items, tree.GetRoot());
                    }
                }
                finally { AfterRefresh(saveState); }
            }

            /// <summary>
            /// Unlike MainWindow.GetModel, this uses the TryGet methods, which succeed only when
            /// the semantic model and the tree are already available, so it never waits for
            /// parsing. When they are not available, the explorer keeps its previous contents.
            /// </summary>
            private bool GetModel(Document document, out SemanticModel model, out SyntaxTree tree)
            {
                bool res = false;
                model = null;
                tree = null;
                if (document != null)
                {
                    // The && stops before the tree is read when no model is available, leaving
                    // tree null.
                    res = document.TryGetSemanticModel(out model) && document.TryGetSyntaxTree(out tree);
                }
                if (!res)
                    Trace.TraceError("Failed try to get semantic model and syntax tree");
                return res;
            }

            /// <summary>
            /// A null document also reaches GetModel and fails there. So when UpdateCodeExplorer
            /// passes null for a tab without a RoslynParser, the previous tree stays in view and a
            /// trace error is written.
            /// </summary>
            public void UpdateExplorer(Document document)
            {
                if (explorer == null)
                    return;

                SemanticModel model; SyntaxTree tree;
                if (!GetModel(document, out model, out tree))
                    return;

                BuildSyntaxTree(tree, this.explorer);
            }

            /// <summary>
            /// Assigned once, from Window_Loaded; all code above reads the tree through the
            /// explorer field.
            /// </summary>
            public TreeView ExplorerTree
            {
                get { return this.explorer; }
                set { this.explorer = value; }
            }

        }

        public partial class BuildUtils
        {
            /// <summary>
            /// Joins the pieces with single spaces and skips empty pieces after the first non-empty
            /// one; leading empty pieces drop out because an empty result is simply replaced. For
            /// {"", "int", "x"} the steps give "", then "int", then "int x".
            /// </summary>
            private static string JoinWithSpace(string[] arr)
            {
                string result = string.Empty;
                foreach (string a in arr)
                {
                    if (result == string.Empty)
                        result = a;
                    else
                        if (a != string.Empty)
                        result = result + ' ' + a;
                }
                return result;
            }

            /// <summary>
            /// Builds the parameter text from the first ParameterList child. Each Parameter becomes
            /// its type text and the name from GetNodeName, joined by JoinWithSpace, and the
            /// entries are separated by ", ". Without a parameter list the result is "()", so the
            /// text always has parentheses.
            /// </summary>
            private static string GetParamText(SyntaxNode node)
            {
                string res = string.Empty;
                SyntaxNode paramNode = null;
                foreach (SyntaxNode child in node.ChildNodes())
                {
                    if (child.Kind() == ACS.SyntaxKind.ParameterList)
                    {
                        paramNode = child;
                        break;
                    }
                }
                if (paramNode != null)
                {
                    foreach (SyntaxNode child in paramNode.ChildNodes())
                    {
                        if (child.Kind() == ACS.SyntaxKind.Parameter)
                        {
                            CS.ParameterSyntax parameter = (CS.ParameterSyntax)child;

                            string mods = string.Empty;
                            // ToString on a Roslyn node leaves out its leading and trailing
                            // trivia, so spaces and comments around the type do not appear.
                            string type = parameter.Type.ToString();

                            string par = JoinWithSpace(new string[] { mods, type, GetNodeName(child) });
                            res = res != string.Empty ? (res + ", " + par) : (par);
                        }
                    }
                }
                return "(" + res + ")";
            }

            private static bool IsParamNode(ACS.SyntaxKind nodeType)
            {
                switch (nodeType)
                {
                    case ACS.SyntaxKind.MethodDeclaration:
                    case ACS.SyntaxKind.ConstructorDeclaration:
                    case ACS.SyntaxKind.DestructorDeclaration:
                        return true;
                    default:
                        return false;
                }
            }

            /// <summary>
            /// For a class or struct, prefixes the node's name with the name of each ancestor whose
            /// GetNodeName is not empty, innermost first, which gives a dotted path: names N, Outer
            /// and Inner become "N.Outer.Inner". For methods, constructors and destructors the
            /// parameter text is appended, so "Run" and "(int a)" give "Run(int a)". Any other kind
            /// gets only its name, and a null node gives an empty string.
            /// </summary>
            public static string GetFormattedText(SyntaxNode node)
            {
                string res = string.Empty;
                if (node != null)
                {
                    if (node.Kind() == ACS.SyntaxKind.ClassDeclaration || node.Kind() == ACS.SyntaxKind.StructDeclaration)
                    {
                        res = GetNodeName(node);
                        for (SyntaxNode parent = node.Parent; parent != null; parent = parent.Parent)
                        {
                            string name = GetNodeName(parent);
                            if (name != string.Empty)
                                res = string.Format("{0}.{1}", name, res);
                        }
                    }
                    else
                    {
                        string s = GetNodeName(node);
                        res = IsParamNode(node.Kind()) ? GetParamText(node) : string.Empty;
                        // GetParamText returns at least "()", so res is empty here only for kinds
                        // without parameters, which then fall back to the plain name.
                        res = res != string.Empty ? string.Format("{0}{1}", s, res) : s;
                    }
                }
                return res;
            }

            /// <summary>
            /// Collects matches in pre-order: a node is added before its descendants, and the
            /// search continues inside matches, so a nested class comes after the class that holds
            /// it. The list is filled in place, and a null root adds nothing.
            /// </summary>
            public static void GetNodeList(ref IList<SyntaxNode> list, SyntaxNode root, ACS.SyntaxKind[] types)
            {
                if (root != null)
                {
                    foreach (ACS.SyntaxKind type in types)
                    {
                        if (root.Kind() == type)
                        {
                            list.Add(root);
                            break;
                        }
                    }
                    // Children are searched whether or not the node itself matched.
                    foreach (SyntaxNode snode in root.ChildNodes())
                        GetNodeList(ref list, snode, types);
                }
            }
        }

        /// <summary>
        /// Header of the extra New item. FindLangByDesc finds no language with this description, so
        /// NewClick opens an unnamed plain-text tab for it.
        /// </summary>
        private const string sBlank = "Blank File";
        /// <summary>
        /// Code Explorer menu header; OpenExplorer fills the placeholder with "Open" or "Close".
        /// </summary>
        private const string sOpenExplorer = "{0} Code Explorer";
        /// <summary>
        /// Maps each TabItem to the TextEditor it shows. NewFile adds the entries and the
        /// parameterless RemovePage removes them. The Hashtable indexer returns null for a page
        /// without an entry, and GetActiveSyntaxEdit and GetFileName pass that null on.
        /// </summary>
        private Hashtable editors = new Hashtable();
        /// <summary>
        /// Base folder for the Schemes and Text folders and for VB.xml; Window_Loaded may replace
        /// it after probing parent folders.
        /// </summary>
        private string dir = AppDomain.CurrentDomain.BaseDirectory + "\\";

        /// <summary>
        /// One row of the language table. FileType is matched against the names of the scheme and
        /// sample files, FileExt is a semicolon list of wildcard patterns, and Description is both
        /// the menu header and the key for FindLangByDesc. Because this is a struct, SchemeName and
        /// FileName must be set through the array element, as Window_Loaded does with LangItems[j];
        /// changing a copy taken in a foreach would leave the table unchanged.
        /// </summary>
        private struct LanguageInfo
        {
            public string FileType;
            public string FileExt;
            public string Description;
            public string SchemeName;
            public string FileName;

            public LanguageInfo(string AFileType, string AFileExt, string ADescription)
            {
                FileType = AFileType;
                FileExt = AFileExt;
                Description = ADescription;
                FileName = String.Empty;
                SchemeName = String.Empty;
            }
        }

        /// <summary>
        /// One row of the class and method combo boxes. Tag holds the SyntaxNode, which
        /// UpdateClasses, UpdateMethods and cbMethods_SelectionChanged read back.
        /// </summary>
        private class ComboBoxItemData
        {
            private string _text;
            private int _imageIndex;
            private object _tag;

            public string Text
            {
                get { return _text; }
                set { _text = value; }
            }
            public int ImageIndex
            {
                get { return _imageIndex; }
                set { _imageIndex = value; }
            }
            public object Tag
            {
                get { return _tag; }
                set { _tag = value; }
            }
        }

        /// <summary>
        /// One row of the error list. Col and Line hold the zero-based character and line of the
        /// diagnostic, and Tag holds the error object.
        /// </summary>
        private class ListViewItemData
        {
            private string _description;
            private string _col;
            private string _line;
            private object _tag;
            private int _imageIndex;

            public string Description
            {
                get { return _description; }
                set { _description = value; }
            }
            public string Col
            {
                get { return _col; }
                set { _col = value; }
            }
            public string Line
            {
                get { return _line; }
                set { _line = value; }
            }
            public object Tag
            {
                get { return _tag; }
                set { _tag = value; }
            }
            public int ImageIndex
            {
                get { return _imageIndex; }
                set { _imageIndex = value; }
            }
        }

        /// <summary>
        /// The language table, whose order matters. Window_Loaded builds the dialog filter in this
        /// order, so filter i+1 is LangItems[i], which miSaveAs_Click relies on, and "all" must
        /// stay last. Rows with FileType "-" become menu separators. When an extension appears in
        /// more than one row, as .htm, .html and .xml do, FindLangByExt returns the earliest row.
        /// </summary>
        LanguageInfo[] LangItems = 
        {                                      
            new LanguageInfo("c#","*.cs","C#"),                 
            new LanguageInfo("vb_net","*.vb","Visual Basic NET"),            
            new LanguageInfo("java","*.java","Java"),
            new LanguageInfo("c","*.h;*.c","ANSI C"),                 
            new LanguageInfo("vbs_script","*.vbs","VB Script"),   
            new LanguageInfo("t4", "*.tt", "T4"),   
            new LanguageInfo("java_script","*.js","Java Script"),                 
            new LanguageInfo("xml","*.xml","XML"),
            new LanguageInfo("html","*.htm;*.html","HTML"),
            new LanguageInfo("-","",""),
            new LanguageInfo("perl","*.pl","Perl"),              
            new LanguageInfo("php","*.php","PHP"),             
            new LanguageInfo("python","*.py","Python"),
            new LanguageInfo("assembler","*.asm","Assembler "),
            new LanguageInfo("delphi","*.pas;*.bpg;*.dpr;*.dpk","Delphi"),
            new LanguageInfo("c++builder","*.hpp;*.cpp","C++ Builder "),
            new LanguageInfo("sql_oracle","*.sql","SQL"),
            new LanguageInfo("tcltk","*.tcl","TclTk"),
            new LanguageInfo("il","*.il","MSIL"),
            new LanguageInfo("-","",""),
            new LanguageInfo("batch","*.bat","Command Prompt"),
            new LanguageInfo("ini","*.ini","Ini files"),
            new LanguageInfo("unix_shell","*.sh;*.csh","Unix Shell"),
            new LanguageInfo("dfm_files","*.dfm;*.xfm","DFM File"),  
            new LanguageInfo("text","*.txt","Text files"),
            new LanguageInfo("-","",""),
            new LanguageInfo("html_with_scripts","*.htm;*.html","ASP, VB, PHP, Java Scripts in HTML"),                 
            new LanguageInfo("vbs_script_html","*.htm;*.html","VB Script in HTML"),                 
            new LanguageInfo("xml_with_scripts","*.xml","PHP, VB, Java Scripts in XML"),   
            new LanguageInfo("all","*.*","All files")
        };

        private int errImageIndex = 43;
        private SaveFileDialog saveFileDialog = new SaveFileDialog();
        private OpenFileDialog openFileDialog = new OpenFileDialog() { Multiselect = false};
        private SampleExplorer explorer;
        /// <summary>
        /// Created in Window_Loaded. UpdateEdit dereferences it for each new editor, so no file may
        /// be opened before the window has loaded.
        /// </summary>
        private SyntaxSettings globalSettings;
        // Printer and page choices made in Page Setup, used by Print and Print Preview
        private PrintDialog printDialog = new PrintDialog();

        // References list
        private IList<SyntaxNode> references;

        // Company info window
        private CompanyInfo companyInfo;
        /// <summary>
        /// Greater than zero while UpdateClasses or UpdateMethods set a combo's SelectedIndex from
        /// the caret. cbMethods_SelectionChanged returns early then, so a caret-driven selection
        /// does not move the caret back. The try/finally around each change keeps the count
        /// balanced when an exception escapes.
        /// </summary>
        private int updateCount = 0;

        public MainWindow()
        {
            InitializeComponent();

            // The explorer gets its TreeView later, in Window_Loaded; until then UpdateExplorer
            // does nothing.
            explorer = new SampleExplorer();
        }

        /// <summary>
        /// Cuts at the last dot: "c#.xml" gives "c#", "a.b.c" gives "a.b", and a name without a dot
        /// comes back unchanged. Window_Loaded uses it to turn scheme and sample file names into
        /// FileType keys.
        /// </summary>
        private string RemoveFileExt(string fileName)
        {
            int i = fileName.LastIndexOf(".");
            if (i < 0)
                return fileName;
            return fileName.Substring(0, i);
        }

        /// <summary>
        /// The empty check keeps the empty name away from FileInfo, which rejects an empty path.
        /// The result is the name with its extension and without its folder.
        /// </summary>
        private string ExtractFileName(string fileName)
        {
            if (fileName != string.Empty)
            {
                FileInfo info = new FileInfo(fileName);
                return info.Name;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Returns the extension with its leading dot, such as ".cs", or empty for a name without
        /// an extension; FindLangByExt expects this form.
        /// </summary>
        private string ExtractFileExt(string fileName)
        {
            if (fileName != string.Empty)
            {
                FileInfo info = new FileInfo(fileName);
                return info.Extension;
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Case-insensitive lookup of the first row with the given FileType; returns -1 when no row
        /// matches.
        /// </summary>
        private int FindLangByName(string name)
        {
            for (int i = 0; i < LangItems.Length; i++)
            {
                if (String.Compare(LangItems[i].FileType, name, true) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// The same lookup keyed on Description, which the menu headers carry; NewClick and
        /// NewSampleFile pass the header text.
        /// </summary>
        private int FindLangByDesc(string desc)
        {
            for (int i = 0; i < LangItems.Length; i++)
            {
                if (String.Compare(LangItems[i].Description, desc, true) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Expects the extension with its dot. Each pattern loses its first character, the
        /// asterisk, before a case-insensitive compare: "*.cs" becomes ".cs", so ".CS" finds row 0.
        /// The first matching row wins, so ".htm" gives html and not the script variants. "*.*"
        /// becomes ".*" and matches no ordinary extension, and rows with an empty FileExt are
        /// skipped.
        /// </summary>
        private int FindLangByExt(string ext)
        {
            for (int i = 0; i < LangItems.Length; i++)
            {
                string sExt = LangItems[i].FileExt;
                if (sExt != String.Empty)
                {
                    foreach (string s in sExt.Split(';'))
                    {
                        if (s != string.Empty && s.Substring(1).ToLower() == ext.ToLower())
                            return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Creates a new lexer on every call, even for the same language. An index outside the
        /// table yields an empty row, which falls to the default branch: a plain Parser with
        /// isSpecialScheme false. Every named case sets isSpecialScheme true, which tells callers
        /// not to load a scheme file for that lexer.
        /// </summary>
        private ILexer GetLexer(int index, out bool isSpecialScheme)
        {
            isSpecialScheme = true;
            LanguageInfo info = (index >= 0 && index < LangItems.Length) ? LangItems[index] : new LanguageInfo("", "", "");
            ILexer lexer = null;
            switch (info.FileType)
            {
                case "c":
                    lexer = new CParser();
                    break;
                case "c#":
                    // C# and Visual Basic each get a fresh solution, with the editor's own
                    // assemblies registered by name before the parser is built on it.
                    CsSolution csSolution = new CsSolution();
                    csSolution.RegisterAssembly("QWhale.Common");
                    csSolution.RegisterAssembly("QWhale.Editor");
                    csSolution.RegisterAssembly("QWhale.Editor.TextSource");
                    csSolution.RegisterAssembly("QWhale.Syntax");
                    csSolution.RegisterAssembly("QWhale.Syntax.Lexer");
                    csSolution.RegisterAssembly("QWhale.Syntax.Parsers");
                    csSolution.RegisterAssembly("QWhale.Syntax.CodeCompletion");
                    lexer = new CsParser(csSolution);

                    break;
                case "java":
                    lexer = new JsParser();
                    break;
                case "vb_net":
                    VbSolution vbSolution = new VbSolution();
                    vbSolution.RegisterAssembly("QWhale.Common");
                    vbSolution.RegisterAssembly("QWhale.Editor");
                    vbSolution.RegisterAssembly("QWhale.Editor.TextSource");
                    vbSolution.RegisterAssembly("QWhale.Syntax");
                    vbSolution.RegisterAssembly("QWhale.Syntax.Lexer");
                    vbSolution.RegisterAssembly("QWhale.Syntax.Parsers");
                    vbSolution.RegisterAssembly("QWhale.Syntax.CodeCompletion");
                    lexer = new VbParser(vbSolution);
                    // The snippets are loaded only when VB.xml exists in dir; otherwise nothing is
                    // loaded.
                    FileInfo finfo = new FileInfo(dir + "\\VB.xml");
                    if (finfo.Exists)
                        ((VbParser)lexer).CodeSnippets.LoadFile(finfo.FullName);
                    break;
                case "xml":
                    lexer = new XmlParser();
                    break;
                case "html":
                    lexer = new HtmlParser();
                    break;
                case "java_script":
                    lexer = new JavaScriptParser();
                    break;
                case "vbs_script":
                    lexer = new VbScriptParser();
                    ((VbScriptParser)lexer).CompletionRepository.MemberLookup += CompletionRepository_MemberLookup;
                    break;
                case "t4":
                    lexer = new T4Parser();
                    break;
                default:
                    isSpecialScheme = false;
                    lexer = new Parser();
                    break;
            }

            // Turns on code completion for any syntax parser and keeps its other options. Lexers
            // that are not ISyntaxParser are left as created.
            if (lexer is ISyntaxParser)
            {
                ISyntaxParser parser = (ISyntaxParser)lexer;
                parser.Options |= SyntaxOptions.CodeCompletion;
            }

            return lexer;
        }

        /// <summary>
        /// Answers a member lookup only when the member is a Roslyn VariableDeclaration node,
        /// reporting Int32 as its type; for every other member the event's result is left as it
        /// was.
        /// </summary>
        private void CompletionRepository_MemberLookup(object sender, MemberLookupEventArgs args)
        {
            if (args.Member is SyntaxNode)
            {
                SyntaxNode node = args.Member as SyntaxNode;
                if (node.Kind() == ACS.SyntaxKind.VariableDeclaration)
                    args.Result = typeof(Int32);
            }
        }

        /// <summary>
        /// Wires a new editor into the window: the shared cmMain context menu, the lexer, the
        /// state, selection and mouse-wheel handlers, the global settings, and the shared bookmark
        /// registry, which the parameterless RemovePage unregisters from.
        /// </summary>
        private void InitEditor(TextEditor edit, ILexer lexer)
        {
            ContextMenu menu = (ContextMenu)this.Resources["cmMain"];
            edit.ContextMenu = menu;
            // The lexer is set before UpdateEdit because UpdateEdit passes IsSpecialLexer of this
            // lexer to the settings.
            edit.Source.Lexer = lexer;
            edit.SourceStateChanged += new NotifyEvent(SourceStateChanged);
            edit.Selection.SelectionChanged += new EventHandler(SelectionChanged);
            edit.MouseWheel += new MouseWheelEventHandler(syntaxEdit1_MouseWheel);

            // Update field
            UpdateEdit(edit);

            // Share bookmarks
            edit.Source.BookMarks.Shared = true;
            // Global search
            edit.SearchGlobal = true;
            // Register
            BookMarkManager.Register(edit.Source);
        }

        /// <summary>
        /// Opens a tab for fileName. The text is loaded when the file exists, the editor stays
        /// empty otherwise, and the tab header is taken from the name. A language index of -1 is
        /// resolved from the extension, and an unknown extension ends in GetLexer's plain Parser.
        /// </summary>
        private void NewFile(string fileName, int index)
        {
            // See extension if language was not defined
            if (index == -1)
                index = FindLangByExt(ExtractFileExt(fileName));

            // Get the Lexer
            bool isSpecialScheme;
            // Only lexers from GetLexer's default branch get the row's scheme file loaded just
            // below, and only when Window_Loaded found one. A "perl" file thus gets a plain Parser
            // with the perl scheme.
            ILexer lexer = GetLexer(index, out isSpecialScheme);

            // Create the TextSource
            TextSource source = new TextSource();

            // Aplly other schema
            if (!isSpecialScheme && index > -1 && LangItems[index].SchemeName != string.Empty)
                lexer.Scheme.LoadFile(LangItems[index].SchemeName);

            // Create the page
            TabItem page = new TabItem();
            page.GotFocus += new RoutedEventHandler(DoGotFocus);
            page.Header = ExtractFileName(fileName);
            // The page is added and selected before editors has an entry for it. Any handler that
            // runs on this selection change therefore gets null from GetActiveSyntaxEdit and
            // updates as if no editor were active. The UpdateCodeWindows call at the end refreshes
            // once the editor is in place.
            tcEditors.Items.Add(page);
            tcEditors.SelectedItem = page;

            // Create the TextEditor
            TextEditor edit = new TextEditor();
            edit.TabIndex = page.TabIndex + 1;
            // Registered here so that the events hooked in InitEditor find this editor through the
            // selected page.
            editors.Add(page, edit);

            // Associate with source
            edit.Source = source;
            edit.VerticalAlignment = VerticalAlignment.Stretch;
            edit.HorizontalAlignment = HorizontalAlignment.Stretch;
            page.Content = edit;

            // Update field
            InitEditor(edit, lexer);

            // Load content
            ISearch search = edit.SearchDialog;

            // FileName is set only for a file that exists; a new tab keeps the source's initial
            // FileName.
            FileInfo info = new FileInfo(fileName);
            if (info.Exists)
            {
                edit.Source.FileName = fileName;

                edit.Source.LoadFile(fileName);
            }

            edit.AllowOutlining = true;

            // Colorize misspelled words
            edit.Spelling.CheckSpelling = true;
            // The spelling colour is a System.Drawing colour, not a WPF brush.
            edit.Spelling.SpellColor = System.Drawing.Color.Navy;

            edit.AllowOutlining = true;

            tcEditors.SelectedItem = page;

            // Refreshes the explorer, the error list and the combos for the new tab, now that its
            // editor is registered and set up.
            UpdateCodeWindows();
        }

        /// <summary>
        /// Takes the same steps as OpenFile. UpdateControls(false) refreshes the menus and toolbar
        /// but leaves the Cut, Copy and Paste states untouched.
        /// </summary>
        private void NewEmptyFile(string fileName, int index)
        {
            NewFile(fileName, index);

            UpdateControls(false);
        }

        /// <summary>
        /// Opens the sample file that Window_Loaded found for the language whose Description equals
        /// lang. Nothing happens when the language is unknown or has no sample.
        /// </summary>
        private void NewSampleFile(string lang)
        {
            int index = FindLangByDesc(lang);
            if (index >= 0)
            {
                // Get sample file
                if (LangItems[index].FileName != string.Empty)
                    OpenFile(LangItems[index].FileName, index);
            }
        }

        private void OpenFile(string fileName, int index)
        {
            NewFile(fileName, index);

            UpdateControls(false);
        }

        private void OpenFile(string FileName)
        {
            OpenFile(FileName, -1);
        }

        /// <summary>
        /// The menu header is the key: a language header finds its row and opens an empty tab named
        /// after the Description. The "Blank File" header finds no row, so the name becomes
        /// "Noname" plus the tab count plus one, such as "Noname3" with two tabs open. That name
        /// has no extension, FindLangByExt returns -1, and GetLexer gives a plain Parser.
        /// </summary>
        private void NewClick(object sender, RoutedEventArgs e)
        {
            int index = FindLangByDesc((sender as MenuItem).Header.ToString());
            NewEmptyFile((index >= 0) ? LangItems[index].Description : "Noname" + (tcEditors.Items.Count + 1).ToString(), index);
        }

        private void SampleClick(object sender, RoutedEventArgs e)
        {
            NewSampleFile((sender as MenuItem).Header.ToString());
        }

        /// <summary>
        /// Returns null when no tab is selected or when the selected page has no editor entry yet.
        /// </summary>
        private TextEditor GetActiveSyntaxEdit()
        {
            if (tcEditors.SelectedItem == null)
                return null;
            else
                return (TextEditor)editors[(TabItem)tcEditors.SelectedItem];
        }

        private void SelectionChanged(object sender, EventArgs e)
        {
            UpdateControls(true);
        }

        /// <summary>
        /// Ctrl plus the wheel zooms. Mouse.MouseWheelDeltaForOneLine is 120, and the step count
        /// has the opposite sign of the delta: 120 gives -1, 240 gives -2, 200 gives -1 by integer
        /// division, and a small delta such as 40 still gives one step, -1. Each step changes
        /// FontSize by 0.5, so turning the wheel away from the user shrinks the text.
        /// </summary>
        private void syntaxEdit1_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            TextEditor syntaxEdit = sender as TextEditor;
            if (syntaxEdit != null)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    int delta = e.Delta;
                    if (delta != 0)
                    {
                        if (delta != 0 && Math.Abs(delta) < Mouse.MouseWheelDeltaForOneLine)
                            delta = -delta / Math.Abs(delta);
                        else
                            delta = -delta / Mouse.MouseWheelDeltaForOneLine;
                    }
                    if (delta != 0)
                    {
                        double fontSize = syntaxEdit.FontSize + 0.5f * delta;
                        syntaxEdit.FontSize = fontSize;
                        // Keeps the caret on screen after the change in font size moves the text.
                        syntaxEdit.MakeVisible(syntaxEdit.Position);
                    }
                }
            }
        }

        /// <summary>
        /// The flags are checked one by one, so an event with several bits set logs several lines.
        /// The found references are cleared on every state change, edits included. Reparsed runs
        /// DoReparse, which rebuilds the explorer, the errors and the combos.
        /// </summary>
        private void SourceStateChanged(object sender, NotifyEventArgs e)
        {
            UpdateControls(false);

            ClearReferences();

            string sDebug = "";
            if ((e.State & SourceState.Modified) != 0)
            {
                sDebug = "Source was modified";
                UpdateEvents(false, sDebug);
            }
            if ((e.State & SourceState.ModifiedChanged) != 0)
            {
                sDebug = string.Format("Source state changed: Modified={0}", ((TextEditor)sender).Source.Modified);
                UpdateEvents(false, sDebug);
            }
            if ((e.State & SourceState.FormatChanged) != 0)
            {
                sDebug = string.Format("Text was formatted");
                UpdateEvents(false, sDebug);
            }
            if ((e.State & SourceState.Reparsed) != 0)
            {
                DoReparse(null, new EventArgs());
            }
        }

        private void DoReparse(object sender, EventArgs e)
        {
            UpdateCodeWindows();

            UpdateEvents(false, "Text Reparsed");
        }

        /// <summary>
        /// The header names the action the next click performs: when the panel is visible it is
        /// about to be hidden, so the header becomes "Open Code Explorer". Visibility.Hidden keeps
        /// the panel's layout space.
        /// </summary>
        private void OpenExplorer()
        {
            if (grExplorer.Visibility == Visibility.Visible)
                miCodeExplorer.Header = string.Format(sOpenExplorer, "Open");
            else
                miCodeExplorer.Header = string.Format(sOpenExplorer, "Close");
            grExplorer.Visibility = (grExplorer.Visibility == Visibility.Visible) ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Closes the selected tab and selects the one before it, or the first one: closing tab 3
        /// selects tab 2, and closing tab 0 selects the new tab 0.
        /// </summary>
        private void RemovePage(object sender, EventArgs e)
        {
            int pageIndex = tcEditors.SelectedIndex;
            tcEditors.Items.Remove(tcEditors.SelectedItem);
            tcEditors.SelectedIndex = Math.Max(pageIndex - 1, 0);
        }

        private void UpdatePage(TabItem page, string FileName)
        {
            page.Header = ExtractFileName(FileName);
            page.ToolTip = FileName;
        }

        /// <summary>
        /// The refresh order is bottom panel visibility, explorer, errors, classes, methods. The
        /// bottom panel shows only for a RoslynParser. With any other lexer, parser stays null, and
        /// the Fill methods then leave their lists as they were.
        /// </summary>
        private void UpdateCodeWindows()
        {
            TextEditor edit = GetActiveSyntaxEdit();

            RoslynParser parser = null;
            if (edit != null && edit.Source.Lexer is RoslynParser)
                parser = (RoslynParser)edit.Source.Lexer;

            tcBottom.Visibility = (parser != null) ? Visibility.Visible : Visibility.Hidden;

            UpdateCodeExplorer();

            FillErrors(parser);
            FillClasses(parser);
            FillMethods(parser);
        }

        /// <summary>
        /// With clear true the log is emptied first. An empty item adds nothing, so
        /// UpdateEvents(true, string.Empty) only clears the log.
        /// </summary>
        private void UpdateEvents(bool clear, string item)
        {
            if (clear)
                lbEvents.Items.Clear();
            if (item != string.Empty)
                lbEvents.Items.Add(item);
        }

        /// <summary>
        /// Lists the syntax tree's diagnostics for the active editor. It uses the window's blocking
        /// GetModel, so the model and the tree are computed if needed. When that fails, the list is
        /// replaced by an empty one.
        /// </summary>
        private void FillErrors(ISyntaxParser parser)
        {
            ObservableCollection<ListViewItemData> list = new ObservableCollection<ListViewItemData>();
            if (parser != null)
            {
                IList<ISyntaxError> errors = new List<ISyntaxError>();
                SemanticModel model;
                SyntaxTree tree;
                if (GetModel(((RoslynParser)parser).Repository.Document, out model, out tree))
                    GetErrorList(ref errors, tree.GetRoot());

                TextEditor edit = GetActiveSyntaxEdit();
                if (edit != null)
                {
                    for (int i = 0; i < errors.Count; i++)
                    {
                        // Create item
                        ListViewItemData data = new ListViewItemData();
                        data.Description = errors[i].Description;
                        data.Col = errors[i].Position.X.ToString();
                        data.Line = errors[i].Position.Y.ToString();
                        data.ImageIndex = errImageIndex;
                        data.Tag = errors[i];
                        list.Add(data);
                    }
                }

                lvErrors.ItemsSource = list;
            }
        }

        /// <summary>
        /// Returns the Roslyn text only when it is already loaded. TryGetText does not read the
        /// text on demand, and in that case null is returned, as it is for non-Roslyn lexers.
        /// </summary>
        private Microsoft.CodeAnalysis.Text.SourceText GetDocumentText(TextEditor edit)
        {
            if (edit.Source.Lexer is RoslynParser)
            {
                Microsoft.CodeAnalysis.Document document = ((RoslynParser)edit.Source.Lexer).Repository.Document;
                Microsoft.CodeAnalysis.Text.SourceText source;
                return (document == null || !document.TryGetText(out source)) ? null : source;
            }
            return null;
        }

        /// <summary>
        /// Converts an editor point (X is the character, Y the line) to an offset in the Roslyn
        /// text. For the lines "ab" and "cd" joined by CRLF, X 1 and Y 1 give the line start 4 plus
        /// 1, which is offset 5. Returns -1 when no text is available, when the line is out of
        /// range, or when the offset falls outside 0..Length.
        /// </summary>
        public int GetPosFromPosition(TextEditor edit, System.Drawing.Point position)
        {
            Microsoft.CodeAnalysis.Text.SourceText text = GetDocumentText(edit);

            if (text != null)
            {
                if (position.Y >= 0 && position.Y < text.Lines.Count)
                {
                    int pos = text.Lines.GetPosition(new Microsoft.CodeAnalysis.Text.LinePosition(position.Y, position.X));
                    if (pos >= 0 && pos <= text.Length)
                        return pos;
                }
            }
            return -1;
        }

        /// <summary>
        /// Inverse of GetPosFromPosition: offset 5 in the text above gives X 1, Y 1. Without text
        /// the result is Point.Empty, which places callers at the first character of the file.
        /// </summary>
        protected System.Drawing.Point GetPositionFromPos(TextEditor edit, int pos)
        {
            Microsoft.CodeAnalysis.Text.SourceText text = GetDocumentText(edit);

            if (text == null)
                return System.Drawing.Point.Empty;

            Microsoft.CodeAnalysis.Text.LinePosition start = text.Lines.GetLinePosition(pos);
            return new System.Drawing.Point(start.Character, start.Line);
        }

        /// <summary>
        /// Finds the innermost node whose span holds the caret by passing a zero-width span to
        /// FindNode. The bounds check matters because FindNode throws for a span outside the root;
        /// -1 and offsets past the root's end give null.
        /// </summary>
        private SyntaxNode GetNode(TextEditor edit, Document document, System.Drawing.Point position)
        {
            SemanticModel model;
            SyntaxTree tree;
            // Get semantic model
            if (!GetModel(document, out model, out tree))
                return null;

            // Get root
            SyntaxNode root = tree.GetRoot();

            // Create position
            int xpos = GetPosFromPosition(edit, position);
            if (xpos < 0 || xpos > root.Span.End)
                return null;
            Microsoft.CodeAnalysis.Text.TextSpan span = new Microsoft.CodeAnalysis.Text.TextSpan(xpos, 0);
            SyntaxNode node = root.FindNode(span);

            return node;
        }

        /// <summary>
        /// Selects the class that encloses the caret. It walks from the innermost node at the caret
        /// up through its parents and takes the first combo item whose Tag is that very node.
        /// Matching is by reference, so it succeeds only while the combo items and GetNode come
        /// from the same tree object. Without a match, the first item is selected and the text
        /// turns grey.
        /// </summary>
        private void UpdateClasses(RoslynParser parser)
        {
            if (parser != null)
            {
                updateCount++;
                try
                {
                    // Fill comboboxes
                    TextEditor edit = GetActiveSyntaxEdit();
                    if (edit != null)
                    {
                        int index = -1;
                        for (SyntaxNode node = GetNode(edit, parser.Repository.Document, edit.Position); node != null; node = node.Parent)
                        {
                            for (int i = 0; i < cbClasses.Items.Count; i++)
                            {
                                ComboBoxItemData item = (ComboBoxItemData)cbClasses.Items[i];
                                if (item.Tag == node)
                                {
                                    index = i;
                                    break;
                                }
                            }
                            if (index >= 0)
                                break;
                        }

                        if (index >= 0)
                        {
                            cbClasses.SelectedIndex = index;
                            cbClasses.Foreground = SystemColors.WindowTextBrush;
                        }
                        else
                        {
                            if (cbClasses.Items.Count > 0)
                                cbClasses.SelectedIndex = 0;
                            cbClasses.Foreground = Brushes.Gray;
                        }
                    }
                }
                finally
                {
                    updateCount--;
                }
            }
        }

        private bool IsCSharpNode(SyntaxNode snode)
        {
            return snode.Kind() != default(ACS.SyntaxKind);
        }

        /// <summary>
        /// Lists C# classes and structs, or Visual Basic class and structure blocks, in pre-order
        /// with dotted names. The image indexes add the scope offset: a class, 3, shows image 13,
        /// and a struct, 12, shows image 22. When GetModel fails the combo gets an empty list; with
        /// a null parser the combo is left as it is and UpdateClasses does nothing.
        /// </summary>
        private void FillClasses(RoslynParser parser)
        {
            ObservableCollection<ComboBoxItemData> list = new ObservableCollection<ComboBoxItemData>();
            if (parser != null)
            {
                IList<SyntaxNode> snodes = new List<SyntaxNode>();

                SemanticModel model;
                SyntaxTree tree;
                if (GetModel(parser.Repository.Document, out model, out tree))
                {
                    SyntaxNode root = tree.GetRoot();
                    bool IsCSharp = IsCSharpNode(root);
                    // The root decides the language for the whole tree.
                    if (IsCSharp)
                        BuildUtils.GetNodeList(ref snodes, root, new ACS.SyntaxKind[] { ACS.SyntaxKind.ClassDeclaration, ACS.SyntaxKind.StructDeclaration });
                    else
                        VbBuildUtils.GetNodeList(ref snodes, root, new AVB.SyntaxKind[] { AVB.SyntaxKind.ClassBlock, AVB.SyntaxKind.StructureBlock });

                    foreach (SyntaxNode item in snodes)
                    {
                        ComboBoxItemData data = new ComboBoxItemData();
                        data.Tag = item;    // Store node
                        data.Text = IsCSharp ? BuildUtils.GetFormattedText(item) : VbBuildUtils.GetFormattedText(item);
                        // Get image index
                        int index = 0;
                        // The return value is not needed: each kind collected above is accepted,
                        // so index is always set.
                        SampleExplorer.IsValidNode(item, out index);
                        index = index + SampleExplorer.ScopeImageIndex(item, index > SampleExplorer.cNameSpaceImage);
                        data.ImageIndex = index;
                        list.Add(data);
                    }
                }
                // Update items
                cbClasses.ItemsSource = list;
            }

            // Update combobox
            UpdateClasses(parser);
        }

        private string JoinWithSpace(string[] arr)
        {
            string result = string.Empty;
            foreach (string a in arr)
            {
                if (result == string.Empty)
                    result = a;
                else
                    if (a != string.Empty)
                    result = result + ' ' + a;
            }
            return result;
        }

        private string GetParamText(SyntaxNode node)
        {
            string res = string.Empty;
            SyntaxNode paramNode = null;
            foreach (SyntaxNode child in node.ChildNodes())
            {
                if (child.Kind() == ACS.SyntaxKind.ParameterList)
                {
                    paramNode = child;
                    break;
                }
            }
            if (paramNode != null)
            {
                foreach (SyntaxNode child in paramNode.ChildNodes())
                {
                    if (child.Kind() == ACS.SyntaxKind.Parameter)
                    {
                        CS.ParameterSyntax parameter = (CS.ParameterSyntax)child;

                        string mods = string.Empty;

                        string type = parameter.Type.GetText().ToString();

                        string[] arr = new string[] { mods, type, BuildUtils.GetNodeName(child) };
                        string par = JoinWithSpace(arr);

                        res = res != string.Empty ? (res + ", " + par) : (par);
                    }
                }
            }
            return "(" + res + ")";
        }

        private bool IsParamNode(ACS.SyntaxKind nodeType)
        {
            switch (nodeType)
            {
                case ACS.SyntaxKind.MethodDeclaration:
                case ACS.SyntaxKind.ConstructorDeclaration:
                case ACS.SyntaxKind.DestructorDeclaration:
                    return true;
                default:
                    return false;
            }
        }

        private string GetFormattedText(SyntaxNode node)
        {
            string res = string.Empty;
            if (node != null)
            {
                if (node.Kind() == ACS.SyntaxKind.ClassDeclaration || node.Kind() == ACS.SyntaxKind.StructDeclaration)
                {
                    res = BuildUtils.GetNodeName(node);
                    SyntaxNode parent = node.Parent;
                    while (parent != null)
                    {
                        string name = BuildUtils.GetNodeName(parent);
                        if (name != string.Empty)
                        {
                            res = string.Format("{0}.{1}", name, res);
                        }
                        parent = parent.Parent;
                    }
                }
                else
                {
                    string s = BuildUtils.GetNodeName(node);
                    res = IsParamNode(node.Kind()) ? GetParamText(node) : string.Empty;
                    res = res != string.Empty ? string.Format("{0}{1}", s, res) : s;
                }
            }
            return res;
        }

        /// <summary>
        /// Lists member declarations in pre-order. For C#, fields, properties and events have no
        /// parameter list, so they show only the text from GetNodeName; event fields are not
        /// collected. Images follow the same offset rule: method 10 becomes 20, field 8 becomes 18,
        /// property 11 becomes 21, and event 7 becomes 17.
        /// </summary>
        private void FillMethods(RoslynParser parser)
        {
            ObservableCollection<ComboBoxItemData> list = new ObservableCollection<ComboBoxItemData>();
            if (parser != null)
            {
                IList<SyntaxNode> snodes = new List<SyntaxNode>();

                SemanticModel model;
                SyntaxTree tree;
                if (GetModel(parser.Repository.Document, out model, out tree))
                {
                    SyntaxNode root = tree.GetRoot();
                    bool IsCSharp = IsCSharpNode(root);
                    if(IsCSharp)
                        BuildUtils.GetNodeList(ref snodes, root,
                                new ACS.SyntaxKind[] { ACS.SyntaxKind.MethodDeclaration, ACS.SyntaxKind.ConstructorDeclaration, ACS.SyntaxKind.DestructorDeclaration, ACS.SyntaxKind.FieldDeclaration, ACS.SyntaxKind.PropertyDeclaration, ACS.SyntaxKind.EventDeclaration });
                    else
                        VbBuildUtils.GetNodeList(ref snodes, root,
                                new AVB.SyntaxKind[] { AVB.SyntaxKind.SubBlock, AVB.SyntaxKind.FunctionBlock, AVB.SyntaxKind.ConstructorBlock, AVB.SyntaxKind.FieldDeclaration, AVB.SyntaxKind.PropertyBlock, AVB.SyntaxKind.EventBlock });

                    foreach (SyntaxNode item in snodes)
                    {
                        ComboBoxItemData data = new ComboBoxItemData();
                        data.Tag = item;    // Store node
                        data.Text = IsCSharp ? BuildUtils.GetFormattedText(item) : VbBuildUtils.GetFormattedText(item);

                        // Get image index
                        int index = 0;
                        SampleExplorer.IsValidNode(item, out index);
                        index = index + SampleExplorer.ScopeImageIndex(item, index > SampleExplorer.cNameSpaceImage);
                        data.ImageIndex = index;
                        list.Add(data);
                    }

                }
                cbMethods.ItemsSource = list;
            }

            UpdateMethods(parser);
        }

        /// <summary>
        /// Uses the same caret matching as UpdateClasses, applied to cbMethods. The member that
        /// encloses the caret is selected, or the first item is selected in grey when the caret is
        /// outside every listed member.
        /// </summary>
        private void UpdateMethods(RoslynParser parser)
        {
            if (parser != null)
            {
                updateCount++;
                try
                {
                    // Fill comboboxes
                    TextEditor edit = GetActiveSyntaxEdit();
                    if (edit != null)
                    {
                        int index = -1;
                        for (SyntaxNode node = GetNode(edit, parser.Repository.Document, edit.Position); node != null; node = node.Parent)
                        {
                            for (int i = 0; i < cbMethods.Items.Count; i++)
                            {
                                ComboBoxItemData item = (ComboBoxItemData)cbMethods.Items[i];
                                if (item.Tag == node)
                                {
                                    index = i;
                                    break;
                                }
                            }
                            if (index >= 0)
                                break;
                        }

                        if (index >= 0)
                        {
                            cbMethods.SelectedIndex = index;
                            cbMethods.Foreground = SystemColors.WindowTextBrush;
                        }
                        else
                        {
                            if (cbMethods.Items.Count > 0)
                                cbMethods.SelectedIndex = 0;
                            cbMethods.Foreground = Brushes.Gray;
                        }
                    }
                }
                finally
                {
                    updateCount--;
                }
            }
        }

        /// <summary>
        /// Each diagnostic is reduced to the start of its location, as (character, line), both
        /// zero-based, plus its message text. The list is filled in place.
        /// </summary>
        private void GetErrorList(ref IList<ISyntaxError> list, SyntaxNode root)
        {
            foreach (Diagnostic diagnostic in root.GetDiagnostics())
            {
                Microsoft.CodeAnalysis.Text.LinePosition start = diagnostic.Location.GetLineSpan().StartLinePosition;
                list.Add(new SyntaxError(new System.Drawing.Point(start.Character, start.Line), diagnostic.GetMessage()));
            }
        }

        /// <summary>
        /// Blocks on the async Roslyn calls with .Result, computing the semantic model and the tree
        /// when they are not ready yet; this runs on the UI thread. SampleExplorer's version only
        /// reads what is already available.
        /// </summary>
        private bool GetModel(Document document, out SemanticModel model, out SyntaxTree tree)
        {
            bool res = false;
            model = null;
            tree = null;
            if (document != null)
            {
                model = document.GetSemanticModelAsync().Result;
                tree = document.GetSyntaxTreeAsync().Result;
                res = model != null && tree != null;
            }
            if (!res)
                Trace.TraceError("Failed try to get semantic model and syntax tree");
            return res;
        }

        private void GetNodeList(ref IList<SyntaxNode> list, SyntaxNode root, ACS.SyntaxKind[] types)
        {
            if (root != null)
            {
                foreach (ACS.SyntaxKind type in types)
                {
                    if (root.Kind() == type)
                    {
                        list.Add(root);
                        break;
                    }
                }
                foreach (SyntaxNode snode in root.ChildNodes())
                    GetNodeList(ref list, snode, types);
            }
        }

        /// <summary>
        /// Passes the Roslyn document of the active editor, or null, to the explorer, then repaints
        /// the editor.
        /// </summary>
        private void UpdateCodeExplorer()
        {
            TextEditor edit = GetActiveSyntaxEdit();

            if (edit != null && edit.Source.Lexer is RoslynParser)
                explorer.UpdateExplorer(((RoslynParser)edit.Source.Lexer).Repository.Document);
            else
                explorer.UpdateExplorer(null);

            if (edit != null)
                edit.Invalidate();
        }

        /// <summary>
        /// Puts the caret at the start of the syntax node stored in the selected explorer item.
        /// SpanStart excludes leading trivia, so the caret lands on the first token and not on
        /// comments above it.
        /// </summary>
        private void MoveToContext()
        {
            TreeViewItem item = (TreeViewItem)tvSyntax.SelectedItem;
            if (item != null)
            {
                TextEditor edit = GetActiveSyntaxEdit();
                System.Drawing.Point point = new System.Drawing.Point(-1, -1);

                if (edit != null && item.Tag is SyntaxNode)
                {
                    point = GetPositionFromPos(edit, ((SyntaxNode)item.Tag).SpanStart);
                    edit.Position = point;
                    edit.Focus();
                }
            }
        }

        private void tvSyntax_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Not on a selection change: the explorer re-selects an item after every reparse.
            MoveToContext();
        }

        /// <summary>
        /// Items are matched by x:Name. Cut, Copy and Paste change only when selection is true.
        /// When enabled is false, the &amp;&amp; stops before edit is used, so a null edit is never
        /// dereferenced.
        /// </summary>
        private void EnableContextMenuItem(MenuItem item, TextEditor edit, bool enabled, bool selection)
        {
            switch (item.Name)
            {
                case "cmiFind":
                case "cmiReplace":
                case "cmiGoto":
                    item.IsEnabled = enabled;
                    break;
                case "cmiCut":
                    if (selection)
                        item.IsEnabled = enabled && edit.Selection.CanCut();
                    break;
                case "cmiCopy":
                    if (selection)
                        item.IsEnabled = enabled && edit.Selection.CanCopy();
                    break;
                case "cmiPaste":
                    if (selection)
                        item.IsEnabled = enabled && edit.Selection.CanPaste();
                    break;
            }
        }

        // Update menu item
        private void UpdateMenu(bool selection)
        {
            // Each && below starts with editorSelected, so edit is read only when a tab has an
            // editor.
            TextEditor edit = GetActiveSyntaxEdit();
            bool editorSelected = edit != null;
            miSave.IsEnabled = editorSelected;
            miSaveAs.IsEnabled = editorSelected;
            miFind.IsEnabled = editorSelected;
            miReplace.IsEnabled = editorSelected;
            miGoto.IsEnabled = editorSelected;
            miSelectAll.IsEnabled = editorSelected;
            miUndo.IsEnabled = editorSelected && edit.Source.CanUndo();
            miRedo.IsEnabled = editorSelected && edit.Source.CanRedo();
            // The clipboard items are updated only on selection changes; other callers pass false
            // and keep the last state.
            if(selection)
            {
                miCut.IsEnabled = editorSelected && edit.Selection.CanCut();
                miCopy.IsEnabled = editorSelected && edit.Selection.CanCopy();
                miPaste.IsEnabled = editorSelected && edit.Selection.CanPaste();
            }

            ContextMenu menu = (ContextMenu)this.Resources["cmMain"];
            if (menu != null)
            {
                for(int i = 0; i < menu.Items.Count; i++)
                    if (menu.Items[i] is MenuItem)
                        EnableContextMenuItem((MenuItem)menu.Items[i], edit, editorSelected, selection);
            }
        }

        /// <summary>
        /// Links each toolbar button to its menu item through Tag; called once from Window_Loaded.
        /// </summary>
        private void UpdateToolBar()
        {
            tsbOpen.Tag = miOpen;
            tsbSave.Tag = miSave;
            tsbCut.Tag = miCut;
            tsbCopy.Tag = miCopy;
            tsbPaste.Tag = miPaste;
            tsbUndo.Tag = miUndo;
            tsbRedo.Tag = miRedo;
            tsbFind.Tag = miFind;
            tsbReplace.Tag = miReplace;
            tsbPrintPreview.Tag = miPrintPreview;
            tsbPrint.Tag = miPrint;
        }

        // Update controls
        private void UpdateControls(bool selection)
        {
            // Runs on editor state changes, selection changes and tab switches. It repositions the
            // combos from the caret but does not rebuild their lists, which UpdateCodeWindows
            // does.
            UpdateMenu(selection);
            UpdateToolBarButtons(selection);
            UpdateStatusBar();

            TextEditor edit = GetActiveSyntaxEdit();

            RoslynParser parser = null;
            if (edit != null && edit.Source.Lexer is RoslynParser)
                parser = (RoslynParser)edit.Source.Lexer;

            UpdateClasses(parser);
            UpdateMethods(parser);
            // The combo panel shows whenever a tab is selected, even for languages whose combos
            // are never filled.
            pnCombo.Visibility = tcEditors.SelectedItem != null ? Visibility.Visible : Visibility.Hidden;
        }

        // Update tool bar buttons
        private void UpdateToolBarButtons(bool selection)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            bool editorSelected = edit != null;
            tsbSave.IsEnabled = editorSelected;
            tsbUndo.IsEnabled = editorSelected && edit.Source.CanUndo();
            tsbRedo.IsEnabled = editorSelected && edit.Source.CanRedo();
            tsbFind.IsEnabled = editorSelected;
            tsbReplace.IsEnabled = editorSelected;
            if (selection)
            {
                tsbCut.IsEnabled = editorSelected && edit.Selection.CanCut();
                tsbCopy.IsEnabled = editorSelected && edit.Selection.CanCopy();
                tsbPaste.IsEnabled = editorSelected && edit.Selection.CanPaste();
            }
        }


        /// <summary>
        /// Applies the global settings to every open editor; miOptions_Click calls it after the
        /// dialog is accepted. The editors are copied into an ArrayList before the loop.
        /// </summary>
        private void UpdateEdits()
        {
            ArrayList alist = new ArrayList(editors.Values);
            for (int i = 0; i < alist.Count; i++)
                UpdateEdit((TextEditor)alist[i]);
        }

        /// <summary>
        /// True for syntax parsers other than T4Parser; ApplyToEdit receives this flag for each
        /// editor.
        /// </summary>
        private bool IsSpecialLexer(ILexer lexer)
        {
            return lexer is ISyntaxParser && !(lexer is T4Parser);
        }

        private void UpdateEdit(TextEditor edit)
        {
            // Apply settings
            globalSettings.ApplyToEdit(edit, IsSpecialLexer(edit.Source.Lexer));
        }

        /* Saving / loading global properties */

        private string GetApplicationGlobalSettingsFilePath()
        {
            // Returns GlobalSettings.xml inside a fixed subfolder of the roaming application-data
            // folder, creating the folder first so that Window_Closed can write there.
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string solutionFolderPath = System.IO.Path.Combine(folderPath, "QWhale.Editor.Demo.SyntaxEditor");
            if (!Directory.Exists(solutionFolderPath))
                Directory.CreateDirectory(solutionFolderPath);

            return System.IO.Path.Combine(solutionFolderPath, "GlobalSettings.xml");
        }

        /// <summary>
        /// Readonly takes precedence over Modified. With no active editor, the labels keep their
        /// last text.
        /// </summary>
        public void UpdateStatusBar()
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
            {
                // Update position
                sslPosition.Content = String.Format("Line: {0}, Char: {1}", edit.Source.Position.Y, edit.Source.Position.X);

                // Update readonly/modified
                if (edit.Source.ReadOnly)
                    sslModified.Content = "Readonly";
                else
                    if (edit.Source.Modified)
                    sslModified.Content = "Modified";
                else
                    sslModified.Content = string.Empty;

                // Overwrite
                if (edit.Source.Overwrite)
                    sslOverwrite.Content = "Overwrite";
                else
                    sslOverwrite.Content = string.Empty;
            }
        }

        /// <summary>
        /// Empties the references found by FindReferences and repaints the active editor; runs on
        /// every source state change.
        /// </summary>
        private void ClearReferences()
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (references != null && references.Count >= 0)
            {
                references.Clear();
                if (edit != null)
                    edit.Invalidate();
            }
        }

        /// <summary>
        /// With jump false it only reports whether a declaration is found at the caret, which
        /// ContextMenu_Opened uses to enable Go To Declaration and Find References. With jump true
        /// it also moves the caret to the declaration's first token. A result that is not a
        /// SyntaxNode counts as nothing found.
        /// </summary>
        private bool UpdateGotoDeclaration(bool jump)
        {
            bool result = false;

            TextEditor edit = GetActiveSyntaxEdit();

            // Find declaration pos
            if (edit != null && edit.Source.Lexer != null && edit.Source.Lexer is RoslynParser)
            {
                SyntaxNode snode = ((RoslynParser)edit.Source.Lexer).FindDeclaration(string.Empty, edit.Position) as SyntaxNode;
                if (snode != null)
                {
                    result = true;
                    if (jump)
                    {
                        edit.Position = GetPositionFromPos(edit, snode.SpanStart);
                        edit.Invalidate();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Selects the declaration under the caret and asks the parser to fill references with its
        /// uses; when no declaration is found, the references are cleared. references must already
        /// exist, which Window_Loaded ensures.
        /// </summary>
        private void FindReferences()
        {
            TextEditor edit = GetActiveSyntaxEdit();

            // Find declaration pos
            if (edit != null && edit.Source.Lexer != null && edit.Source.Lexer is RoslynParser)
            {
                SyntaxNode snode = ((RoslynParser)edit.Source.Lexer).FindDeclaration(string.Empty, edit.Position) as SyntaxNode;
                if (snode != null)
                {
                    System.Drawing.Point startPos = GetPositionFromPos(edit, snode.SpanStart);
                    System.Drawing.Point endPos = GetPositionFromPos(edit, snode.Span.End);
                    // The selection covers the declaration's span, from SpanStart to Span.End,
                    // both converted to (character, line).
                    edit.Selection.SetSelection(SelectionType.Stream, startPos, endPos);
                    ((RoslynParser)edit.Source.Lexer).FindReferences(snode, references);
                    edit.Invalidate();
                    edit = GetActiveSyntaxEdit();
                    if(edit != null)
                    {
                        edit.Selection.SetSelection(SelectionType.Stream, startPos, endPos);
                        edit.Invalidate();
                    }
                }
                else
                    ClearReferences();
            }
        }


        /// <summary>
        /// Tears a tab down in order. The bookmarks are unregistered and the editors entry removed
        /// while the page is still selected; then the page is removed, and the controls and code
        /// windows are refreshed for whichever tab is selected next.
        /// </summary>
        private void RemovePage()
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
            {
                // Clear bookmarks
                BookMarkManager.Unregister(edit.Source);
                editors.Remove(tcEditors.SelectedItem);
            }

            tcEditors.Items.Remove(tcEditors.SelectedItem);
            UpdateControls(false);
            UpdateCodeWindows();
        }

        private void CodeCompletionBox_SelectionChanged(object sender, EventArgs e)
        {
            ListBox box = (ListBox)sender;
            if (box.SelectedItem == null)
                return;
            box.SelectedItem.ToString();
        }

        private void miAbout_Click(object sender, RoutedEventArgs e)
        {
            if (companyInfo == null)
            {
                companyInfo = new CompanyInfo();
            }
            companyInfo.ShowDialog();
        }

        /// <summary>
        /// ShowDialog returns a nullable bool, and true means a file was chosen. The language comes
        /// from the extension, since OpenFile passes -1.
        /// </summary>
        private void miOpen_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)openFileDialog.ShowDialog(Window.GetWindow(this)))
                OpenFile(openFileDialog.FileName);
        }

        /// <summary>
        /// An editor without a file name goes through Save As.
        /// </summary>
        private void miSave_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
            {
                if (edit.Source.FileName != string.Empty)
                    edit.Source.SaveFile(edit.Source.FileName);
                else
                    miSaveAs_Click(sender, e);
            }
        }

        /// <summary>
        /// Opens the save dialog on the current file's filter. FilterIndex is 1-based, so
        /// LangItems.Length selects the last filter, All files, and a known language at row i
        /// selects filter i+1: a.vb, row 1, opens on filter 2. After saving, the lexer is replaced
        /// only when the extension changed, ignoring case, and names a known row. Saving a.cs as
        /// a.txt gives the text row's plain Parser and its scheme, when one was found.
        /// </summary>
        private void miSaveAs_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
            {
                saveFileDialog.FilterIndex = LangItems.Length;
                string fileExtOld = string.Empty;
                if (edit.Source.FileName != null)
                {
                    saveFileDialog.FileName = edit.Source.FileName;
                    fileExtOld = ExtractFileExt(edit.Source.FileName);
                    int index = FindLangByExt(fileExtOld);
                    if (index >= 0)
                        saveFileDialog.FilterIndex = index + 1;
                }
                if ((bool)saveFileDialog.ShowDialog(Window.GetWindow(this)))
                {
                    string fileName = saveFileDialog.FileName;
                    edit.Source.SaveFile(fileName);
                    edit.Source.FileName = fileName;
                    UpdatePage((TabItem)tcEditors.SelectedItem, fileName);
                    string fileExt = ExtractFileExt(edit.Source.FileName);

                    // Change text source lexer
                    if (String.Compare(fileExt, fileExtOld, true) != 0)
                    {
                        int index = FindLangByExt(fileExt);
                        if (index >= 0)
                        {
                            bool isSpecialScheme;
                            ILexer lexer = GetLexer(index, out isSpecialScheme);
                            if (!isSpecialScheme && LangItems[index].SchemeName != string.Empty)
                                lexer.Scheme.LoadFile(LangItems[index].SchemeName);
                            edit.Source.Lexer = lexer;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The editor's text as a flow document of the page size chosen in printDialog, one
        /// column a page.
        /// </summary>
        private FlowDocument CreatePrintDocument(TextEditor edit)
        {
            // The whole text goes into one Run, so the page shows plain text in the editor's font,
            // without syntax colours.
            FlowDocument document = new FlowDocument(new Paragraph(new Run(edit.Text)));
            document.FontFamily = edit.FontFamily;
            document.FontSize = edit.FontSize;
            document.PageWidth = printDialog.PrintableAreaWidth;
            document.PageHeight = printDialog.PrintableAreaHeight;
            document.ColumnWidth = document.PageWidth;
            return document;
        }

        /// <summary>
        /// Previews the same document that miPrint_Click prints, laid out for the page size that
        /// printDialog currently holds.
        /// </summary>
        private void miPrintPreview_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
            {
                Window preview = new Window();
                preview.Title = "Print Preview";
                preview.Owner = this;
                preview.Content = new FlowDocumentPageViewer() { Document = CreatePrintDocument(edit) };
                preview.ShowDialog();
            }
        }

        private void miPrint_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            // PrintDocument paginates the flow document through its IDocumentPaginatorSource, and
            // the tab header becomes the print job's description.
            if (edit != null && printDialog.ShowDialog() == true)
                printDialog.PrintDocument(((IDocumentPaginatorSource)CreatePrintDocument(edit)).DocumentPaginator, Convert.ToString(((TabItem)tcEditors.SelectedItem).Header));
        }

        private void miPageSetup_Click(object sender, RoutedEventArgs e)
        {
            if (GetActiveSyntaxEdit() != null)
                printDialog.ShowDialog();
        }

        private void miCodeExplorer_Click(object sender, RoutedEventArgs e)
        {
            OpenExplorer();
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void miUndo_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null && edit.Source.CanUndo())
                edit.Source.Undo();
        }

        private void miRedo_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null && edit.Source.CanRedo())
                edit.Source.Redo();
        }

        private void miCut_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null && edit.Selection.CanCut())
                edit.Selection.Cut();
        }

        private void miCopy_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null && edit.Selection.CanCopy())
                edit.Selection.Copy();
        }

        private void miPaste_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null && edit.Selection.CanPaste())
                edit.Selection.Paste();
        }

        private void miSelectAll_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
                edit.Selection.SelectAll();
        }

        private void miClosePage_Click(object sender, RoutedEventArgs e)
        {
            RemovePage();
        }

        private void miFind_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
                edit.DisplaySearchDialog();
        }

        private void miReplace_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
                edit.DisplayReplaceDialog();
        }

        private void miGoto_Click(object sender, RoutedEventArgs e)
        {
            TextEditor edit = GetActiveSyntaxEdit();
            if (edit != null)
                edit.DisplayGotoLineDialog();
        }

        /// <summary>
        /// The dialog edits a copy of the global settings. They are copied back and pushed to all
        /// editors only when the dialog returns true.
        /// </summary>
        private void miOptions_Click(object sender, RoutedEventArgs e)
        {
            DlgSyntaxSettings dlg = new DlgSyntaxSettings();
            dlg.SyntaxSettings.Assign(globalSettings);
            if (dlg.ShowDialog() == true)
            {
                globalSettings.Assign(dlg.SyntaxSettings);
                UpdateEdits();
            }
        }

        private void cmiGotoDeclaration_Click(object sender, EventArgs e)
        {
            UpdateGotoDeclaration(true);
        }

        private void cmiFindReferences_Click(object sender, EventArgs e)
        {
            FindReferences();
        }

        /// <summary>
        /// Adds the full path of every file below path, subfolders included, with no filter.
        /// </summary>
        private void IterateFiles(string path, IList<string> files)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            foreach (FileInfo f in dir.GetFiles())
                files.Add(f.FullName);

            foreach (DirectoryInfo d in dir.GetDirectories())
            {
                IterateFiles(d.FullName, files);
            }
        }

        // Search all opened documents/all project documents
        private void SharedSearch_InitSearch(object sender, InitSearchEventArgs e)
        {
            // Searching open documents takes precedence over searching files. With InOpened set,
            // the names of tabs that have a file name are added; otherwise InFiles adds every file
            // under the Text folder. The active editor serves as the search target when none was
            // given.
            if ((e.Options & SearchOptions.InOpened) != 0)
            {
                if (tcEditors.Items.Count > 0)
                {
                    foreach (TabItem page in tcEditors.Items)
                    {
                        string fileName = GetFileName(page);
                        if (fileName != string.Empty)
                            e.SearchList.Add(fileName);
                    }
                }
            }
            else
                if ((e.Options & SearchOptions.InFiles) != 0)
                {
                    IterateFiles(dir + "Text", e.SearchList);
                }
            // Request the ISearch
            if (e.Search == null)
                e.Search = GetActiveSyntaxEdit();
        }

        /// <summary>
        /// Returns the file name of the page's editor; an unregistered page gets null from the
        /// Hashtable and so an empty string here.
        /// </summary>
        private string GetFileName(TabItem page)
        {
            TextEditor edit = (TextEditor)editors[page];
            if (edit != null && edit.Source != null)
                return edit.Source.FileName;
            else
                return string.Empty;
        }

        /// <summary>
        /// Compares names case-insensitively against every tab. If two tabs show the same file the
        /// later one wins, and with no match e.Search is left unchanged.
        /// </summary>
        private void SharedSearch_GetSearch(object sender, GetSearchEventArgs e)
        {
            // Request the ISearch
            if (tcEditors.Items.Count > 0)
            {
                foreach (TabItem page in tcEditors.Items)
                {
                    string fileName = GetFileName(page);
                    if (String.Compare(e.FileName, fileName, true) == 0)
                        e.Search = (TextEditor)editors[page];
                }
            }
        }

        // Initialize search (if itialize search you must also finilize, when project closed)
        private void InitSearch()
        {
            // Register some events to work with search project
            SearchManager manager = SearchManager.SharedSearch;
            // Each call adds the handlers again; Window_Loaded calls this once.
            manager.InitSearch += SharedSearch_InitSearch;
            manager.GetSearch += SharedSearch_GetSearch;
            manager.TextFound += SharedSearch_TextFound;
        }

        /// <summary>
        /// Brings an already open file to the front, comparing paths case-insensitively, and
        /// focuses its editor. Otherwise the file is opened in a new tab, with its language taken
        /// from its extension.
        /// </summary>
        private void TryOpenFile(string fileName)
        {
            bool fileOpened = false;
            // First search already opened fileNames
            foreach (TabItem page in editors.Keys)
            {
                string fileOpenedName = GetFileName(page);
                if (String.Compare(fileName, fileOpenedName, true) == 0)
                {
                    // Already opened
                    tcEditors.SelectedItem = page;
                    TextEditor syntEdit = (TextEditor)editors[page];
                    if (syntEdit != null && !syntEdit.IsFocused)
                        syntEdit.Focus();

                    fileOpened = true;
                    break;
                }
            }

            // Open it
            if (!fileOpened)
            {
                OpenFile(fileName);
            }
        }

        /// <summary>
        /// When the search engine supplied no target, the match is shown in the editor that is
        /// active after TryOpenFile, which is the tab of the found file.
        /// </summary>
        private void SharedSearch_TextFound(object sender, TextFoundEventArgs e)
        {
            // Located in a different file. Switch or open it    
            TryOpenFile(e.FileName);

            // Find same window
            if (e.Search == null)
            {
                TextEditor search = GetActiveSyntaxEdit();
                if (search != null)
                {
                    search.OnTextFound(e.Text, e.Options, e.Expression, e.Match, e.Position, e.Len, false, e.MultiLine);
                    e.Search = search;
                }
            }
        }

        #region " Window events "

        /// <summary>
        /// Sets up the window in a fixed order: references and globalSettings first, since every
        /// editor depends on them, then the explorer's tree, the Schemes and Text folders, the
        /// saved settings, the New and Samples menus, the dialog filters and toolbar, the C# sample
        /// tab, and shared search.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            sslPosition.Width = 120;

            // FindReferences fills this list and ClearReferences empties it.
            references = new List<SyntaxNode>();

            // Global settings, taken from a default editor
            globalSettings = new SyntaxSettings();
            // The defaults are read from a fresh editor, and two outline options are then
            // adjusted.
            globalSettings.LoadFromEdit(new TextEditor());

            globalSettings.AllowOutlining = true;
            // Clears only the ColorizeHiddenRegions bit and keeps the other outline options.
            globalSettings.OutlineOptions &= ~OutlineOptions.ColorizeHiddenRegions;

            // Code explorer
            explorer.ExplorerTree = this.tvSyntax;

            // Load default scheme
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir += "..\\";      // Try one more subdir
            // Together with the probe above, the candidates are the base folder and the folders
            // one, two, four, five and six levels up. Each probe appends to dir and runs only
            // while Schemes is still missing, so the first folder that holds Schemes wins.
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir += "..\\";      // Try one more subdir
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir += "..\\..\\";  // From debug/release
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir += "..\\";      // Try one more subdir
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir += "..\\";      // Try one more subdir


            // If none of those holds Schemes, a fixed relative path is tried, and failing that dir
            // goes back to the base folder, where the scheme lookup below then finds nothing.
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir = AppDomain.CurrentDomain.BaseDirectory + "\\..\\Demo\\Editor\\C#\\Syntax\\";

            // Folders was not found. Debug/Release
            if (!new DirectoryInfo(dir + "Schemes").Exists)
                dir = AppDomain.CurrentDomain.BaseDirectory + "\\";

            // Global app settings
            string SettingsPath = GetApplicationGlobalSettingsFilePath();
            // The saved settings are loaded after the defaults and the outline changes, so the
            // file is applied last.
            if (File.Exists(SettingsPath))
            {
                globalSettings.LoadFile(SettingsPath);
            }

            // Get the scheme path
            DirectoryInfo dirinfo = new DirectoryInfo(dir + "Schemes");
            if (dirinfo.Exists)
            {
                FileInfo[] f = dirinfo.GetFiles();
                for (int i = 0; i < f.Length; i++)
                {
                    // A scheme file is matched by its name without extension against FileType:
                    // c#.xml gives "c#", row 0. Files that match no row are ignored, and when two
                    // files share a base name the later one in the listing wins.
                    int j = FindLangByName(RemoveFileExt(f[i].Name));
                    if (j >= 0)
                    {
                        LangItems[j].SchemeName = f[i].FullName;
                    }
                }
            }

            // Get the files path
            dirinfo = new DirectoryInfo(dir + "Text");
            if (dirinfo.Exists)
            {
                FileInfo[] f = dirinfo.GetFiles();
                for (int i = 0; i < f.Length; i++)
                {
                    // Sample files follow the same naming rule, so the sample for row 0 is a file
                    // named c# with any extension in the Text folder.
                    int j = FindLangByName(RemoveFileExt(f[i].Name));
                    if (j >= 0)
                    {
                        LangItems[j].FileName = f[i].FullName;
                    }
                }
            }

            // Create menuitems for Files & Samples
            bool sep = false;
            ContextMenu newFileMenu = (ContextMenu)this.Resources["mnuFiles"];
            MenuItem item = null;
            MenuItem newFileMenuItem = null;
            MenuItem sampleMenuItem = null;
            // Only languages with both a sample and a scheme get New and Samples items. A
            // separator row adds separators only after some item has been added, so leading
            // separator rows add nothing; sep is never reset, so each later separator row adds
            // one.
            foreach (LanguageInfo info in LangItems)
            {
                if (info.FileType == "-")
                {
                    if (sep)
                    {
                        if (newFileMenu != null)
                            newFileMenu.Items.Add(new Separator());
                        miNew.Items.Add(new Separator());
                        miSamples.Items.Add(new Separator());
                    }
                }
                else if (info.FileName != string.Empty && info.SchemeName != string.Empty)
                {
                    sep = true;
                    item = new MenuItem();
                    item.Header = info.Description;
                    item.Click += new RoutedEventHandler(NewClick);

                    newFileMenuItem = new MenuItem();
                    newFileMenuItem.Header = info.Description;
                    newFileMenuItem.Click += new RoutedEventHandler(NewClick);

                    sampleMenuItem = new MenuItem();
                    sampleMenuItem.Header = info.Description;
                    sampleMenuItem.Click += new RoutedEventHandler(SampleClick);

                    miNew.Items.Add(item);
                    if (newFileMenu != null)
                        newFileMenu.Items.Add(newFileMenuItem);
                    miSamples.Items.Add(sampleMenuItem);
                }
            }
            // Blank
            item = new MenuItem();
            // The Blank File item goes after its own separator at the end of the New menus;
            // NewClick resolves it to an unnamed plain-text tab.
            item.Header = sBlank;
            item.Click += new RoutedEventHandler(NewClick);
            newFileMenuItem = new MenuItem();
            newFileMenuItem.Header = sBlank;
            newFileMenuItem.Click += new RoutedEventHandler(this.NewClick);
            miNew.Items.Add(new Separator());
            miNew.Items.Add(item);
            if (newFileMenu != null)
            {
                newFileMenu.Items.Add(new Separator());
                newFileMenu.Items.Add(newFileMenuItem);
            }

            // Create file/open filters
            string filter = string.Empty;
            // Builds "<FileType> files (<patterns>)|<patterns>" for each row in table order,
            // joined by "|" with none after the last, for example "c# files (*.cs)|*.cs|vb_net
            // files (*.vb)|*.vb|..."; filter number i+1 thus belongs to LangItems[i].
            for (int i = 0; i < LangItems.Length; i++)
                filter += String.Format("{0} files ({1})|{1}" + ((i == LangItems.Length - 1) ? string.Empty : "|"), LangItems[i].FileType, LangItems[i].FileExt);
            openFileDialog.Filter = filter;
            saveFileDialog.Filter = filter;

            // Update tool bar object
            UpdateToolBar();

            // Show sample menu
            miSamples.Visibility = (miSamples.Items.Count > 0) ? Visibility.Visible : Visibility.Hidden;

            // Spplay default scheme to opened texts;
            NewSampleFile("C#");

            // CodeCompletion events?
            TextEditor search = GetActiveSyntaxEdit();
            // Only the editor active at this point, the C# sample when one was found, gets this
            // handler; tabs opened later do not.
            if (search != null)
                search.CodeCompletionBox.SelectionChanged += CodeCompletionBox_SelectionChanged;

            InitSearch();
        }

        /// <summary>
        /// A tab switch refreshes the controls and rebuilds the code windows for the new editor,
        /// then empties the event log.
        /// </summary>
        private void tcEditors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateControls(false);
            UpdateCodeWindows();

            UpdateEvents(true, string.Empty);
        }

        /// <summary>
        /// Enables Go To Declaration and Find References only when a declaration is found at the
        /// caret at the moment the menu opens.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = (ContextMenu)this.Resources["cmMain"];
            if (menu != null)
            {
                bool enabled = UpdateGotoDeclaration(false);
                for(int i = 0; i < menu.Items.Count; i++)
                {
                    if (menu.Items[i] is MenuItem)
                    {
                        MenuItem item = (MenuItem)menu.Items[i];
                        switch (item.Name)
                        {
                            case "cmiGotoDeclaration":
                            case "cmiFindReferences":
                                 item.IsEnabled = enabled;
                                 break;
                        }
                    }
                }
            }
            UpdateEvents(false, "Context menu is opened");
        }

        /// <summary>
        /// Moves focus from the tab header to its editor, so keyboard input goes to the text.
        /// </summary>
        private void DoGotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TabItem)
            {
                TextEditor edit = (TextEditor)editors[(TabItem)sender];
                if (edit != null && !edit.IsFocused)
                    edit.Focus();
            }
        }

        /// <summary>
        /// Ignores selection changes made by UpdateClasses or UpdateMethods while updateCount is
        /// positive. It reads the sender's selection rather than a fixed combo, so the same handler
        /// can serve both combos, and it moves the caret to the first token of the chosen node.
        /// </summary>
        private void cbMethods_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (updateCount > 0)
                return;

            if (sender is ComboBox)
            {
                object item = ((ComboBox)sender).SelectedItem;
                if (item != null && item is ComboBoxItemData)
                {
                    SyntaxNode snode = ((ComboBoxItemData)item).Tag as SyntaxNode;

                    TextEditor edit = GetActiveSyntaxEdit();
                    if (edit != null && snode != null)
                    {
                        int pos = snode.SpanStart;
                        edit.MoveTo(GetPositionFromPos(edit, pos));
                        edit.Focus();
                    }
                }
            }
        }

        /// <summary>
        /// Writes the global settings to the file Window_Loaded read them from;
        /// GetApplicationGlobalSettingsFilePath creates the folder again if it no longer exists.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            globalSettings.SaveFile(GetApplicationGlobalSettingsFilePath());
        }
        #endregion
    }
}
