/*
 * A Piccolo rectangle node for one model object, filled with a colour chosen by the object's kind
 * and labelled with the object's ID. Selected and DebugSelected only record their flags and change
 * nothing on screen. Hidden and Removed together decide visibility and picking: the node is shown
 * and pickable only while both are false.
 */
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
	public class KDWTimingNode : PPath
	{
		/// <summary>
		/// Half-width and half-height of the box, which is centred on the node's offset.
		/// </summary>
		private const int XDIM = 20;
		private const int YDIM = 10;
		private const int XPAD = 20;
		private const int YPAD = 20;
		private const int XPOS1 = 20;
		private const int YPOS1 = 200;

		public KDWTimingNode(KObject obj) 
        {
            this.hidden = false;
            this.removed = false;
            this.selected = false;
            this.debugSelected = false;
			// Only this node receives picks, not its label.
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
			
			label = new PText(obj.ID.ToString());
			// Moves the label to the box's top-left corner.
			label.OffsetBy(-XDIM, -YDIM);
			this.AddChild(label);
		}


        #region Model

        PText label;
        private bool hidden;
        private bool removed;
        private bool selected;
        private bool debugSelected;

		/// <summary>
		/// Stores the flag only; this node has no selection outline to show.
		/// </summary>
		public bool Selected
		{
			get { return this.selected; }
			set { if (this.selected != value) { this.selected = value; } }
		}
        public bool DebugSelected
        {
            get { return this.debugSelected; }
            set
            {
                if (this.debugSelected != value)
                {
                    this.debugSelected = value;
                }
            }
        }
		/// <summary>
		/// Clearing Hidden makes the node visible again only when it is not also Removed.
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
		/// <summary>
		/// Clearing Removed makes the node visible again only when it is not also Hidden.
		/// </summary>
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
		#endregion
	}
}
