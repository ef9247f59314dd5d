/*
 * A Piccolo rectangle node that stands for one model object on a grid. It is filled with a colour
 * chosen by the object's kind and labelled with the object's ID. Two child outlines, a black one
 * with a white core for selection and a thicker magenta one for debug selection, are shown by the
 * Selected and DebugSelected flags. Hidden and Removed together decide visibility and picking.
 * XPosition and YPosition convert between grid cells and offsets.
 */
using System;
using System.Drawing;

using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Nodes;

using ALDEREN.KSketch.Model;

namespace ALDEREN.KSketch.View
{
	/// <summary>
	/// An arupco stripe node.
	/// </summary>
	public class KDWHierNode : PPath
	{
		/// <summary>
		/// Half-width and half-height of the box, which is centred on the node's offset.
		/// </summary>
		private const int XDIM = 20;
		private const int YDIM = 10;
		/// <summary>
		/// Gaps between grid cells; XPAD also moves column 0 right from the origin.
		/// </summary>
		private const int XPAD = 20;
		private const int YPAD = 20;
		private const int XPOS1 = 20;
		/// <summary>
		/// Y offset of row 0; higher rows sit above it, at smaller Y.
		/// </summary>
		private const int YPOS1 = 200;

		public KDWHierNode(KObject obj)
		{
            this.hidden = false;
            this.removed = false;
            this.selected = false;
            this.debugSelected = false;
			// Only this node receives picks, not its outlines or label.
			ChildrenPickable = false;
			
			// Display physical things.
			this.AddRectangle(-XDIM, -YDIM, 2 * XDIM, 2 * YDIM);
            // The type checks run in this order, so an object that matches several of them gets
            // the first colour.
            if (obj is KStroke) this.Brush = Brushes.LightGray;
            else if (obj is KMetaChange) this.Brush = Brushes.Yellow;
            else if (obj is KPathTransform) this.Brush = Brushes.Tomato;
            else if (obj is KInstantTransform) this.Brush = Brushes.LightGreen;
            else if (obj is KHide) this.Brush = Brushes.SkyBlue;
            else if (obj is KReveal) this.Brush = Brushes.Wheat;
            else this.Brush = Brushes.White;

            // Sits 2 units outside the box, so its 4-wide pen is offset outward from the selection
            // outline.
            dbgSelNode = PPath.CreateRectangle(-XDIM - 2, -YDIM - 2, 2 * XDIM + 4, 2 * YDIM + 4);
            dbgSelNode.Brush = null;
            dbgSelNode.Pen = new Pen(Brushes.Magenta, 4); ;
            dbgSelNode.Visible = false;
            this.AddChild(dbgSelNode);
            
            selNode = PPath.CreateRectangle(-XDIM, -YDIM, 2 * XDIM, 2 * YDIM);
			selNode.Brush = null;
			selNode.Pen = new Pen(Brushes.Black, 4);
			selNode.Visible = false;
            // A 1-wide white line drawn over the middle of the 4-wide black pen.
            PPath path = PPath.CreateRectangle(-XDIM, -YDIM, 2 * XDIM, 2 * YDIM);
            path.Brush = null;
            path.Pen = new Pen(Brushes.White, 1);
            selNode.AddChild(path);
            this.AddChild(selNode);
			
			label = new PText(obj.ID.ToString());
            // Moves the label to the box's top-left corner.
            label.OffsetBy(-XDIM, -YDIM);
			this.AddChild(label);
		}


        #region Model

        private PText label;
        private bool hidden;
        private bool removed;
        private bool selected;
        private bool debugSelected;
        private PPath selNode;
        private PPath dbgSelNode;

		public bool Selected
		{
			get { return this.selected; }
			set { 
				if (this.selected != value) 
				{ 
					this.selected = value; 
					if (this.selected) this.selNode.Visible = true;
					else this.selNode.Visible = false;
				}
			}
		}
        public bool DebugSelected
        {
            get { return this.debugSelected; }
            set
            {
                if (this.debugSelected != value)
                {
                    this.debugSelected = value;
                    if (this.debugSelected) this.dbgSelNode.Visible = true;
                    else this.dbgSelNode.Visible = false;
                }
            }
        }
        public PointF TopConnectPoint
        {
            get 
            {
                // Midpoint of the box's top edge, worked out from the node's offset.
                return new PointF(this.OffsetX, this.OffsetY - YDIM);
            }
        }
		public PointF BottomConnectPoint
		{
			get 
			{
				return new PointF(this.OffsetX, this.OffsetY + YDIM);
			}
		}
		/// <summary>
		/// The node is visible and pickable only while both Hidden and Removed are false; clearing
		/// one flag while the other is set leaves the node out of view.
		/// </summary>
		public bool Hidden
		{
			get { return this.hidden; }
			set { 
				if (this.hidden != value) 
				{ 
					this.hidden = value; 
					if (this.hidden && !this.removed) 
					{
						this.Visible = false; this.Pickable = false;
					}
					if (!this.hidden && !this.removed)
					{
						this.Visible = true; this.Pickable = true;
					}
				}
			}
		}
		public bool Removed
		{
			get { return this.removed; }
			set { 
				if (this.removed != value) 
				{ 
					this.removed = value; 
					if (this.removed && !this.hidden) 
					{
						this.Visible = false;
						this.Pickable = false;
					}
					if (!this.removed && !this.hidden)
					{
						this.Visible = true; this.Pickable = true;
					}
				}
			}
		}
		public int XPosition
		{
			get 
			{
                // A column is 2*XDIM+XPAD = 60 wide and starts at XPAD. Setting column 2 gives
                // OffsetX 140, which reads back as 2. Offsets left of column 0 read as 0.
                int val = ((int)OffsetX - XPAD) / (2 * XDIM + XPAD);
                return Math.Max(val, 0);
            }
			set {
				this.OffsetX = (float)value * (2 * XDIM + XPAD) + XPAD;
			}
		}
		public int YPosition 
		{
			get 
			{
                // Rows step upward by 2*YDIM+YPAD = 40 from YPOS1. Setting row 3 gives OffsetY 80,
                // which reads back as 3. Offsets below row 0 read as 0.
                int val = -((int)OffsetY - YPOS1) / (2 * YDIM + YPAD);
                return Math.Max(val, 0);
            }
			set {
				this.OffsetY = YPOS1 - (float)value * (2 * YDIM + YPAD);
			}
		}
		
		#endregion
	}
}
