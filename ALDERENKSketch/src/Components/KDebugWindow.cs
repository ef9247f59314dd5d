using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;

using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.View;

namespace ALDEREN.KSketch.Components
{
	/// <summary>
	/// Debug view of a model's change hierarchy. Graphics fill the bottom row, each change sits one
	/// row above the highest of its targets, and lines join a change to its targets. Below the
	/// hierarchy the changes are laid out along time, one line each.
	/// </summary>
	public class KDebugWindow : Form
	{
		private const float MS_TO_PX = 0.05f;
		private const int TIMING_TOP = 260;

		private KAppState appState;
		private PCanvas view;
		private Hashtable hierNodes = new Hashtable();
		private Hashtable rows = new Hashtable();

		public KDebugWindow(KAppState _appState)
		{
			appState = _appState;
			view = new PCanvas();
			view.Dock = DockStyle.Fill;
			Controls.Add(view);
			ClientSize = new Size(640, 480);
			Text = "Change Hierarchy";
			Build();
		}

		private void Build()
		{
			int column = 0;
			foreach (KGraphic graphic in appState.Model.GraphicalObjects)
			{
				KDWHierNode node = new KDWHierNode(graphic);
				node.XPosition = column++;
				node.YPosition = 0;
				hierNodes[graphic] = node;
				rows[graphic] = 0;
			}

			// Each row counts its own columns, so the changes of a row sit side by side.
			Hashtable columns = new Hashtable();
			int line = 0;
			foreach (KChange change in appState.Model.ChangeObjects)
			{
				int row = Row(change);
				int col = columns.Contains(row) ? (int)columns[row] : 0;
				columns[row] = col + 1;
				KDWHierNode node = new KDWHierNode(change);
				node.XPosition = col;
				node.YPosition = row;
				hierNodes[change] = node;

				KDWTimingNode timing = new KDWTimingNode(change);
				timing.OffsetX = 40 + change.StartTime * MS_TO_PX;
				timing.OffsetY = TIMING_TOP + 25 * line++;
				view.Layer.AddChild(timing);
			}

			// Lines go in first so the boxes are drawn over them.
			foreach (KChange change in appState.Model.ChangeObjects)
			{
				KDWHierNode parent = (KDWHierNode)hierNodes[change];
				foreach (KObject target in change.Targets)
				{
					KDWHierNode child = (KDWHierNode)hierNodes[target];
					if (child != null)
					{
						PPath link = PPath.CreateLine(parent.BottomConnectPoint.X, parent.BottomConnectPoint.Y,
							child.TopConnectPoint.X, child.TopConnectPoint.Y);
						view.Layer.AddChild(link);
					}
				}
			}
			foreach (KDWHierNode node in hierNodes.Values)
			{
				view.Layer.AddChild(node);
			}
		}

		/// <summary>
		/// Graphics are row 0; a change is one row above its highest target.
		/// </summary>
		private int Row(KObject obj)
		{
			if (rows.Contains(obj))
			{
				return (int)rows[obj];
			}
			int row = 1;
			if (obj is KChange)
			{
				foreach (KObject target in ((KChange)obj).Targets)
				{
					row = Math.Max(row, Row(target) + 1);
				}
			}
			rows[obj] = row;
			return row;
		}
	}
}
