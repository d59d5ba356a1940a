using Clap.Core;
using Clap.Overlay.Selection;

namespace Clap.Overlay.Tests;

public class ViewportSearchTests
{
    /// <summary>
    /// A tree element built by hand. Node may be null.
    /// </summary>
    sealed class Element(ViewportNode? node, params IViewportElement[] children) : IViewportElement
    {
        public ViewportNode? Node => node;
        public IReadOnlyList<IViewportElement> Children() => children;
    }

    static readonly CGRect Window = new(0, 0, 800, 600);

    [Fact]
    public void ChainFollowsTheBigElementsUnderThePointDeepestFirst()
    {
        var inner = new Element(new ViewportNode(ViewportRole.ScrollArea, new CGRect(0, 100, 800, 400)));
        var outer = new Element(new ViewportNode(ViewportRole.Group, new CGRect(0, 50, 800, 550)), inner);
        var small = new Element(new ViewportNode(ViewportRole.Other, new CGRect(0, 0, 30, 30)));
        // The root itself has no node.
        var window = new Element(null, small, outer);

        var chain = ViewportSearch.Chain(window, new CGPoint(400, 300), Window);

        // small is neither under the point nor big, so only the two nested elements remain, inner
        // before outer.
        Assert.Equal(2, chain.Count);
        Assert.Same(inner, chain[0].Element);
        Assert.Same(outer, chain[1].Element);
    }

    [Fact]
    public void DescendantsDoNotOpenScrollAreasAndDropElementsWithoutNodes()
    {
        var hidden = new Element(new ViewportNode(ViewportRole.Other, new CGRect(0, 0, 10, 10)));
        // hidden sits both inside the scroll area and under a nodeless element. The single result
        // shows neither route yields it.
        var scroll = new Element(new ViewportNode(ViewportRole.ScrollArea, new CGRect(0, 0, 800, 600)), hidden);
        var lost = new Element(null, hidden);
        var window = new Element(null, scroll, lost);

        var found = ViewportSearch.Descendants(window, Window);

        Assert.Single(found);
        Assert.Same(scroll, found[0].Element);
    }

    [Fact]
    public void BigNeedsFortyPointsEachWayAndAQuarterOfTheWindow()
    {
        // 400 × 300 is exactly a quarter of 800 × 600, and 399 falls short.
        Assert.True(ViewportSearch.Big(new CGRect(0, 0, 400, 300), Window));
        Assert.False(ViewportSearch.Big(new CGRect(0, 0, 399, 300), Window));
        // 39 wide fails the forty-point rule, and its area is also under a quarter.
        Assert.False(ViewportSearch.Big(new CGRect(0, 0, 39, 600), Window));
    }
}
