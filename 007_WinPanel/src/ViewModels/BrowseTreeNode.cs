/*
 * Builds and searches a browse tree whose leaves carry a key name and whose branches group other
 * nodes; a root may also stand for a sid file. Nodes are created only through the factory methods,
 * and the private constructor links each new node into its parent, keeping leaves ahead of
 * branches and threading a next-sibling chain. FindNextVisibleNode and FindNextMatch walk that
 * chain in display order. A node also holds a connection state text and a theme-dependent colour,
 * refreshed when the application theme changes.
 */
using Avalonia;
using Avalonia.Styling;
using DynamicData;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using WinPanel.Views;

namespace WinPanel.ViewModels
{
	public class BrowseTreeNode : ViewModelBase
	{
		private Session.ConnectState? _sessionConnectState = null;
		private string? _name;
		private readonly string? _sidFileName;

		public static BrowseTreeNode CreateRoot() => new(null, null, null, null);
		/// <summary>
		/// The empty string tells the constructor to show a placeholder name and keep no sid file
		/// name.
		/// </summary>
		public static BrowseTreeNode CreateSidRoot() => new(null, null, null, string.Empty);
		public static BrowseTreeNode CreateSidRoot(string sidFileName) => new(null, null, null, sidFileName);
		public static BrowseTreeNode CreateBranch(BrowseTreeNode parent, string name) => new(parent, name, null, null);
		public static BrowseTreeNode CreateLeaf(BrowseTreeNode parent, string name, string keyName) => new(parent, name, keyName, null);

		public string? ConnectState { get; private set; }

		/// <summary>
		/// Yields a System.Drawing colour name; a null state falls through to the default arm and
		/// gives Black, and Failed is Yellow in either theme.
		/// </summary>
		public string ConnectStateColor =>
			(_sessionConnectState switch
				{
					Session.ConnectState.Disconnected => App.IsLightThemeSelected ? Color.Blue : Color.DeepSkyBlue,
					Session.ConnectState.Connecting   => App.IsLightThemeSelected ? Color.Black : Color.White,
					Session.ConnectState.Reconnecting => App.IsLightThemeSelected ? Color.Black : Color.White,
					Session.ConnectState.Initializing => App.IsLightThemeSelected ? Color.Black : Color.White,
					Session.ConnectState.Connected    => App.IsLightThemeSelected ? Color.Green : Color.LimeGreen,
					Session.ConnectState.Failed       => Color.Yellow,
					_                                 => Color.Black,
				}
			).Name;

		public void SetConnectState(Session.ConnectState? connectState, string hostIP)
		{
			_sessionConnectState = connectState;
			// A null state takes the default arm, which formats as a space followed by the host
			// address.
			ConnectState = _sessionConnectState switch
				{
					Session.ConnectState.Disconnected => "Disconnected" + "  (" + hostIP + ")",
					Session.ConnectState.Connecting   => "Connecting to "   + hostIP,
					Session.ConnectState.Reconnecting => "Reconnecting to " + hostIP,
					Session.ConnectState.Initializing => "Initializing "    + hostIP,
					Session.ConnectState.Connected    => "Connected to "    + hostIP,
					Session.ConnectState.Failed       => "Failed"           + " (" + hostIP + ")",
					_                                 => $"{_sessionConnectState} {hostIP}"
				};
			this.RaisePropertyChanged(nameof(ConnectState));
			// The colour is derived from the same state, so both bindings must be told to refresh.
			this.RaisePropertyChanged(nameof(ConnectStateColor));
		}

		public string? Name
		{
			get => _name;
			// Assigning null stores "<Unknown>", but a node built with a null name keeps null
			// until it is first set.
			set => this.RaiseAndSetIfChanged(ref  _name, value ?? "<Unknown>");
		}

		public string? SidFileName => _sidFileName!;

		/// <summary>
		/// Only a root holding a real sid file name shows the button; the placeholder root does
		/// not.
		/// </summary>
		public bool IsFileNameButtonVisible => IsRoot && !string.IsNullOrEmpty(_sidFileName);

		private BrowseTreeNode? ParentNode { get; }

		public ObservableCollection<BrowseTreeNode> ChildNodes { get; }

		public bool IsExpanded { get; set; }

		public string? KeyName { get; }

		public bool IsLeaf => KeyName != null;

		public bool IsRoot => ParentNode == null;

		private BrowseTreeNode? _nextSibling = null;

		private BrowseTreeNode(BrowseTreeNode? parentNode, string? name, string? keyName, string? sidFileName)
		{
			// Requires MainWindow.Instance to exist before any node is created, since every node
			// subscribes to theme changes to refresh its colour.
			MainWindow.Instance.GetObservable(Avalonia.Application.ActualThemeVariantProperty).Subscribe(ThemeChanged);
			_name = name;
			// A null sidFileName means an ordinary node; an empty one gives the placeholder root;
			// otherwise the name is the local file name with a trailing Sid.DOT_EXT cut off.
			if (sidFileName != null)
			{
				if (sidFileName == string.Empty)
				{
					_sidFileName   = null;
					_name          = "<No sid-file selected>";
				}
				else
				{
					_sidFileName = sidFileName;
					_name        = FilePath.LocalFileName(sidFileName);
					if (_name.EndsWith(Sid.DOT_EXT))
						_name = _name[..^Sid.DOT_EXT.Length];
				}
			}
			ChildNodes = new ObservableCollection<BrowseTreeNode>();
			// Roots get no parent, which is what IsRoot tests.
			if (parentNode == null)
				return;
			ParentNode = parentNode;
			if (keyName != null)
			{
				KeyName = keyName;
				ParentNode.AddLeaf(this);
			}
			else
				ParentNode.AddBranch(this);
		}

		private void ThemeChanged(ThemeVariant theme)
		{
			this.RaisePropertyChanged(nameof(ConnectStateColor));
		}

		/// <summary>
		/// Keeps the sibling chain in step with the list: inserting X at 1 into [A, B] sets A's
		/// next to X and X's next to B.
		/// </summary>
		private void InsertChildNode(int index, BrowseTreeNode child)
		{
			// patch-up sibling links

			if ((index > 0) && (ChildNodes.Count >= index))
				ChildNodes[index - 1]._nextSibling = child;

			if (ChildNodes.Count > index)
				child._nextSibling = ChildNodes[index];

			ChildNodes.Insert(index, child);
		}

		public BrowseTreeNode? FindChildNode(string name)
		{
			foreach (var node in ChildNodes)
				if (node.Name == name)
					return node;

			return null;
		}

		private void AddBranch(BrowseTreeNode node) => InsertChildNode(ChildNodes.Count, node);

		/// <summary>
		/// Inserts at the first branch, so with [L1, L2, B1] a new leaf lands at index 2, after
		/// existing leaves and before every branch.
		/// </summary>
		private void AddLeaf(BrowseTreeNode node)
		{
			int i;
			// find idx such that leaves precede branches
			for (i=0; i<ChildNodes.Count; ++i)
			{
				if (!ChildNodes[i].IsLeaf)
					break;
			}
			InsertChildNode(i, node);
		}

		/// <summary>
		/// Gives the node after this one in display order: the first child when expanded, otherwise
		/// the next sibling of this node or of the nearest ancestor that has one; with none, it
		/// returns the top root.
		/// </summary>
		private BrowseTreeNode FindNextVisibleNode()
		{
			if (IsExpanded)
				return ChildNodes[0];

			var next = this;
			while (next._nextSibling == null)
			{
				if (next.ParentNode == null)
					return next;
				next = next.ParentNode;
			}

			return next._nextSibling;
		}

		/// <summary>
		/// Case-insensitive prefix search over the nodes after this one in display order; a null or
		/// empty search string finds nothing.
		/// </summary>
		public BrowseTreeNode? FindNextMatch(string? s)
		{
			if (s == null || s.Length == 0)
				return null;

			BrowseTreeNode node = this;

			while(true)
			{
				var node1 = node.FindNextVisibleNode();
				// Coming back to the start node, which can happen when an expanded root leads back
				// to the top, ends the search without a match.
				if (ReferenceEquals(node1, this))
					break; // self

				// A collapsed root with nothing after it returns itself, so an unchanged node
				// marks the end of the tree.
				if (!ReferenceEquals(node1, node))
					node = node1;
				else
					break;

				if (node.Name?.StartsWith(s, StringComparison.OrdinalIgnoreCase) ?? false)
					return node;
			}

			return null; // reached the end of the tree
		}

		private void ForEachChildNode(Action<BrowseTreeNode> action)
		{
			foreach (var child in ChildNodes)
				action(child);
		}

		/// <summary>
		/// A leaf gives its own key; any other node gathers the keys of its whole subtree
		/// depth-first in child order.
		/// </summary>
		public List<string> KeyNames
		{
			get
			{
				List<string> names = new();
				if (KeyName != null)
					names.Add(KeyName);
				else
				{
					ForEachChildNode(n => names.AddRange(n.KeyNames));
				}
				return names;
			}
		}

		/// <summary>
		/// If this node's name qualifies it is returned alone; otherwise every direct child is
		/// returned without being tested and without descending further.
		/// </summary>
		public List<BrowseTreeNode> ServiceAndConfigureNodes
		{
			get
			{
				List<BrowseTreeNode> nodes = new();
				if (PanelParameter.IsServiceOrConfigure(Name ?? string.Empty))
					nodes.Add(this);
				else
				{
					ForEachChildNode(n => nodes.Add(n));
				}
				return nodes;
			}
		}

		/// <summary>
		/// Joins names with dots from the top, e.g. root "R", branch "A", leaf "b" gives "R.A.b"; a
		/// root without a name shows as "&lt;root&gt;".
		/// </summary>
		public string FullName => ParentNode != null ? ParentNode.FullName + "." + Name : Name ?? "<root>";

		public override string ToString() => "BrowseTreeNode " + FullName;
	}
}
