using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.CodeAnalysis;
using ACS = Microsoft.CodeAnalysis.CSharp;
using CS = Microsoft.CodeAnalysis.CSharp.Syntax;
using AVB = Microsoft.CodeAnalysis.VisualBasic;
using VB = Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace SyntaxEditor_WPF
{
    public partial class MainWindow
    {
        public partial class BuildUtils
        {
            /// <summary>
            /// The identifiers of a qualified name joined by dots, e.g. "System.Collections"; the
            /// global alias and other keywords are left out, so the result holds identifier
            /// characters and dots only.
            /// </summary>
            internal static string GetDottedName(SyntaxNode name)
            {
                return string.Join(".", name.DescendantTokens()
                    .Where(t => t.RawKind == (int)ACS.SyntaxKind.IdentifierToken || t.RawKind == (int)AVB.SyntaxKind.IdentifierToken)
                    .Select(t => t.ValueText));
            }

            /// <summary>
            /// The declared name of a C# node: "this" for an indexer, the dotted name of a namespace
            /// or using directive, the first variable of a field, and string.Empty for a node that
            /// declares no name, CompilationUnit among them.
            /// </summary>
            public static string GetNodeName(SyntaxNode node)
            {
                switch (node)
                {
                    case CS.BaseTypeDeclarationSyntax type:
                        return type.Identifier.ValueText;
                    case CS.DelegateDeclarationSyntax del:
                        return del.Identifier.ValueText;
                    case CS.MethodDeclarationSyntax method:
                        return method.Identifier.ValueText;
                    case CS.ConstructorDeclarationSyntax constructor:
                        return constructor.Identifier.ValueText;
                    case CS.DestructorDeclarationSyntax destructor:
                        return destructor.Identifier.ValueText;
                    case CS.PropertyDeclarationSyntax property:
                        return property.Identifier.ValueText;
                    case CS.EventDeclarationSyntax evnt:
                        return evnt.Identifier.ValueText;
                    case CS.ParameterSyntax parameter:
                        return parameter.Identifier.ValueText;
                    case CS.IndexerDeclarationSyntax _:
                        return "this";
                    case CS.BaseNamespaceDeclarationSyntax nameSpace:
                        return GetDottedName(nameSpace.Name);
                    case CS.UsingDirectiveSyntax usingDirective:
                        return GetDottedName(usingDirective.Name);
                    case CS.FieldDeclarationSyntax field:
                        return field.Declaration.Variables[0].Identifier.ValueText;
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// The Visual Basic counterpart of BuildUtils, for the kinds that the explorer and the
        /// class and member combos list.
        /// </summary>
        public class VbBuildUtils
        {
            public static string GetNodeName(SyntaxNode node)
            {
                switch (node)
                {
                    case VB.TypeBlockSyntax type:
                        return type.BlockStatement.Identifier.ValueText;
                    case VB.EnumBlockSyntax enumBlock:
                        return enumBlock.EnumStatement.Identifier.ValueText;
                    case VB.ConstructorBlockSyntax _:
                        return "New";
                    case VB.MethodBlockSyntax method:
                        return method.SubOrFunctionStatement.Identifier.ValueText;
                    case VB.PropertyBlockSyntax property:
                        return property.PropertyStatement.Identifier.ValueText;
                    case VB.EventBlockSyntax eventBlock:
                        return eventBlock.EventStatement.Identifier.ValueText;
                    case VB.ParameterSyntax parameter:
                        return parameter.Identifier.Identifier.ValueText;
                    case VB.NamespaceBlockSyntax nameSpace:
                        return BuildUtils.GetDottedName(nameSpace.NamespaceStatement.Name);
                    case VB.ImportsStatementSyntax imports:
                        return imports.ImportsClauses.OfType<VB.SimpleImportsClauseSyntax>().Select(clause => BuildUtils.GetDottedName(clause.Name)).FirstOrDefault() ?? string.Empty;
                    case VB.FieldDeclarationSyntax field:
                        return field.Declarators[0].Names[0].Identifier.ValueText;
                    default:
                        return string.Empty;
                }
            }

            private static AVB.SyntaxKind Kind(SyntaxNode node)
            {
                return AVB.VisualBasicExtensions.Kind(node);
            }

            /// <summary>
            /// Parameters in Visual Basic form, "(x As Integer, s As String)".
            /// </summary>
            private static string GetParamText(VB.MethodBaseSyntax statement)
            {
                List<string> parameters = new List<string>();
                if (statement.ParameterList != null)
                {
                    foreach (VB.ParameterSyntax parameter in statement.ParameterList.Parameters)
                        parameters.Add(parameter.AsClause != null ? GetNodeName(parameter) + " As " + parameter.AsClause.Type : GetNodeName(parameter));
                }
                return "(" + string.Join(", ", parameters) + ")";
            }

            /// <summary>
            /// Classes and structures get every ancestor whose name is not empty as a prefix, e.g.
            /// "N.Outer.Inner". Subs, functions and constructors get their parameter text,
            /// "Run(x As Integer)"; other nodes keep the plain name.
            /// </summary>
            public static string GetFormattedText(SyntaxNode node)
            {
                string res = string.Empty;
                if (node != null)
                {
                    res = GetNodeName(node);
                    if (Kind(node) == AVB.SyntaxKind.ClassBlock || Kind(node) == AVB.SyntaxKind.StructureBlock)
                    {
                        for (SyntaxNode parent = node.Parent; parent != null; parent = parent.Parent)
                        {
                            string name = GetNodeName(parent);
                            if (name != string.Empty)
                                res = string.Format("{0}.{1}", name, res);
                        }
                    }
                    else if (node is VB.MethodBlockSyntax || node is VB.ConstructorBlockSyntax)
                        res = res + GetParamText(((VB.MethodBlockBaseSyntax)node).BlockStatement);
                }
                return res;
            }

            /// <summary>
            /// Pre-order traversal, as in BuildUtils.GetNodeList.
            /// </summary>
            public static void GetNodeList(ref IList<SyntaxNode> list, SyntaxNode root, AVB.SyntaxKind[] types)
            {
                if (root != null)
                {
                    if (Array.IndexOf(types, Kind(root)) >= 0)
                        list.Add(root);
                    foreach (SyntaxNode snode in root.ChildNodes())
                        GetNodeList(ref list, snode, types);
                }
            }
        }
    }
}
