using System.Collections.Generic;
using Pelbedex.TM1.AI.Tools.MdxForm;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class MdxTextTests
    {
        [Fact]
        public void NamesAreBracketedAndEscaped()
        {
            Assert.Equal("[R].[R].[x]]y]", MdxText.Member("R", null, "x]y"));
            Assert.Equal("a]b", MdxText.Unbracket(" [a]]b] "));
            Assert.Equal("'it''s'", MdxText.QuoteString("it's"));
        }

        [Fact]
        public void SplittingKeepsBracketsStringsAndNestingTogether()
        {
            Assert.Equal(new List<string> { "{[A],[B]}", "Tail({x}, 3)", "[a,b]", "'c,d'" }, MdxText.SplitTopLevel("{[A],[B]}, Tail({x}, 3), [a,b], 'c,d'", ','));
            Assert.Empty(MdxText.SplitTopLevel("  ", ','));
        }

        [Fact]
        public void MemberPathsAreTwoOrThreeBracketedParts()
        {
            Assert.Equal(new List<string> { "D", "H]", "E" }, MdxText.MemberParts("[D].[H]]].[E]"));
            Assert.Null(MdxText.MemberParts("[D]"));
            Assert.Null(MdxText.MemberParts("[D]x"));
            Assert.Null(MdxText.MemberParts("[D].[H].Children"));
        }

        [Fact]
        public void BracesAndCallsMustCloseAtTheEnd()
        {
            Assert.Equal("[a], [b]", MdxText.InsideBraces("{ [a], [b] }"));
            Assert.Null(MdxText.InsideBraces("{a} * {b}"));
            Assert.Equal("{{a} * {b}}", MdxText.Braced("{a} * {b}"));
            Assert.Equal(new List<string> { "{x}", "3" }, MdxText.CallArgs("tail({x}, 3)", "Tail"));
            Assert.Null(MdxText.CallArgs("TailX({x}, 3)", "Tail"));
        }

        [Fact]
        public void AddMembersFollowsTheGivenOrderInAPlainList()
        {
            string set = MdxSetEditor.AddMembers("{[D].[D].[A], [D].[D].[D]}", "D", "D", new[] { "C", "a", "E" }, new[] { "A", "B", "C", "D" });
            Assert.Equal("{[D].[D].[A], [D].[D].[C], [D].[D].[D], [D].[D].[E]}", set);
        }

        [Fact]
        public void AddMembersToAFunctionSetUnitesThem()
        {
            Assert.Equal("{[D].[D].Members, [D].[D].[X]}", MdxSetEditor.AddMembers("[D].[D].Members", "D", "D", new[] { "X" }, null));
        }

        [Fact]
        public void RemoveMembersReportsMembersAPlainListLacks()
        {
            string set = MdxSetEditor.RemoveMembers("{[D].[D].[A], [D].[D].[B]}", "D", "D", new[] { "a", "Z" }, out List<string> notListed);
            Assert.Equal("{[D].[D].[B]}", set);
            Assert.Equal(new List<string> { "Z" }, notListed);
        }

        [Fact]
        public void RemoveMembersFromAFunctionSetExcludesThem()
        {
            string set = MdxSetEditor.RemoveMembers("{[D].[D].Members, [D].[D].[A]}", "D", "D", new[] { "A", "Z" }, out List<string> notListed);
            Assert.Equal("Except({[D].[D].Members}, {[D].[D].[Z]})", set);
            Assert.Empty(notListed);
            Assert.Equal("Except({[D].[D].Members}, {[D].[D].[Z]})", MdxSetEditor.RemoveMembers("[D].[D].Members", "D", "D", new[] { "Z" }, out notListed));
        }

        [Fact]
        public void ListedElementsReadsPlainListsOnly()
        {
            Assert.Equal(new List<string> { "A", "y" }, MdxSetEditor.ListedElements("{[D].[D].[A], [D].[H].[x^y]}"));
            Assert.Equal(new List<string> { "A" }, MdxSetEditor.ListedElements("[D].[D].[A]"));
            Assert.Null(MdxSetEditor.ListedElements("{[D].[D].Members}"));
        }
    }
}
