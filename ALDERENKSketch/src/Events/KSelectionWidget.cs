/*
 * Draws and drives an on-canvas manipulator for the current selection: a square handle made of
 * translate, trans-rotate, rotate and scale hit regions, a column of buttons beside it, and a
 * tracking area. The constructor builds the node tree, regions, drag handlers and menu items once.
 * Select and Update place the widget at the centre and angle the selection reports, and Show and
 * Hide attach it to the canvas foreground and switch its handlers on or off. An interaction runs
 * as StartInteracting, then ContinueInteracting for each step, then StopInteracting; between them
 * the interaction matrix and the intr fields are shared state, read live by the override changes
 * the widget hands to the canvas. Buttons and menu items forward to the selection manager, the
 * operation controller and the canvas.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Resources;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections;
using UMD.HCIL.PiccoloX;
using UMD.HCIL.Piccolo;
using UMD.HCIL.Piccolo.Nodes;
using UMD.HCIL.Piccolo.Event;
using UMD.HCIL.Piccolo.Util;
using UMD.HCIL.PiccoloX.Events;
using ALDEREN.KSketch.Components;
using ALDEREN.KSketch.Model;
using ALDEREN.KSketch.Util;
using ALDEREN.KSketch.View;

namespace ALDEREN.KSketch.Events
{
	public class KSelectionWidget : PNode
	{
		private KCanvas canvas;
		private KChange change;
		/// <summary>
		/// Time index read from the time controller on the last Update; -1 until the first one.
		/// </summary>
		private int updateTime;
		private bool addNextMotion;
		/// <summary>
		/// Selection the widget shows; set by Select, dropped by Clear, and read by Update,
		/// CheckRelative and the motions menu item.
		/// </summary>
		private KSelection selection;
		private int dataGenDepth;

		//stuff for interacting
		private Matrix intrMatrix;
		/// <summary>
		/// Inverse of the world-to-delta matrix given to StartInteracting, used to map each step's
		/// delta into world space. It is null outside an interaction, so ContinueInteracting must
		/// come after StartInteracting.
		/// </summary>
		private Matrix intrDeltaToWorldMatrix;
		/// <summary>
		/// Set only for a stroke interaction at a depth above zero; while it is non-null
		/// ContinueInteracting also moves the ghost node.
		/// </summary>
		private PMatrix intrGhostAncestorMatrix;
		private PMatrix intrNewStartingMatrix;
		/// <summary>
		/// Centre of the active hookup set; the ghost applies the interaction matrix about this
		/// point.
		/// </summary>
		private PointF intrNewCenter;
		/// <summary>
		/// -1 whenever no interaction is running.
		/// </summary>
		private int intrStartTime;
		/// <summary>
		/// Widget matrix and handle rotation when the interaction began; each step applies its
		/// total delta and angle to these, not to the previous step's result, so steps do not pile
		/// up.
		/// </summary>
		private Matrix intrStartWidgetMatrix;
		private float intrStartWidgetHandleRotation;
		/// <summary>
		/// True when the delta-to-world mapping mirrors, in which case angles are subtracted rather
		/// than added.
		/// </summary>
		private bool intrFlipThetaSign;

		//Active; shown?
		private bool active;
		//Enabled; process interaction? Used to disable everything during timewarping
		private bool enabled;

		//Widget heirarchy
		//PTransformNode
		// |
		// |-mainNode
		// |   |-rbNode
		// |
		// |-manipulatorNode
		//     |-handleNode
		//     |-oneButtonNode
		//     |-threeButtonNode
		//     |-trackingNode
		
		private PNode mainNode;
		/// <summary>
		/// Parent of every part that takes pen input; HideManipulator and ShowManipulator toggle it
		/// without touching mainNode.
		/// </summary>
		private PNode manipulatorNode;
		/// <summary>
		/// Holds all handle regions; only this node carries the rotation set through
		/// HandleRotation.
		/// </summary>
		private PNode handleNode;
		private PNode oneButtonNode;
		private PNode threeButtonNode;
		/// <summary>
		/// Node on which the canvas's collection, selection, erase and enter-leave listeners are
		/// attached through the four handler properties.
		/// </summary>
		private PPath trackingNode;
		/// <summary>
		/// Square six R wide centred on the widget origin; with R = 50 it runs from -150 to 150 on
		/// both axes.
		/// </summary>
		private RectangleF trackingRect;
		
		/// <summary>
		/// Created once in the constructor; CreateMenu collects the non-null ones into a new menu
		/// at each opening.
		/// </summary>
		private MenuItem miMove, miRotate, miSelNext, miSelMotions;
		private MenuItem miInsertLevelAbove, miRemoveLevel;
		private MenuItem miFront, miBack, miForward, miBackward;
		private MenuItem miAddMotion, miFixLastMotion, miFixSelectedMotion;
		private MenuItem miUngroup;

		/// <summary>
		/// Button centres in widget space, (74, 0) for the single button and (74, -25) for the
		/// three-button menu button when R = 50; the menu opens at one of them, shifted by the
		/// widget's offset.
		/// </summary>
		private Point oldMenuPos;
		private Point newMenuPos;

		/// <summary>
		/// Listeners set from outside; while set, each sits on trackingNode.
		/// </summary>
		private PInputEventListener collectionHandler;
		private PInputEventListener selectionHandler;
		private PInputEventListener eraseHandler;
		private PInputEventListener enterLeaveHandler;

		/// <summary>
		/// Centre hit disk of twice the dot radius; Show takes it off handleNode when
		/// mvcenterNodeActive says it is attached.
		/// </summary>
		private PPath mvcenterIntRegion;
		private bool mvcenterNodeActive;

		/// <summary>
		/// Shared palette; the per-region brush fields below alias these, so only these are
		/// disposed by the finalizer.
		/// </summary>
		private Brush sdBlueBrush, dkBlueBrush, dkdkBlueBrush, mdBlueBrush, ltBlueBrush;
		private Brush dkdkGreenBrush, dkGreenBrush, mdGreenBrush;
		private Brush clearBrush, dkRedBrush, ltRedBrush;
		private Pen dkBluePen, mdBluePen, ltBluePen, dkGreenPen, mdGreenPen;

		private Cursor arrowCursor, mvcenterCursor, rotateCursor, scalehCursor, scalevCursor;
		private Cursor scaleneCursor, scaleseCursor, translateCursor, transrotCursor;

		/// <summary>
		/// Drag handlers, one per hit region, kept so Show and Hide can switch them together;
		/// rotHandleHandler sits on no region and is handed out by the Rotate menu item.
		/// </summary>
		private PStylusDragSequenceEventHandler mvcenterHandler, rotHandleHandler;
		private PStylusDragSequenceEventHandler rotateneHandler, rotateseHandler, rotatenwHandler, rotateswHandler;
		private PStylusDragSequenceEventHandler scaleeHandler, scalewHandler, scalenHandler, scalesHandler;
		private PStylusDragSequenceEventHandler scaleneHandler, scaleseHandler, scalenwHandler, scaleswHandler;
		private PStylusDragSequenceEventHandler translateHandler, transrotHandler;
		/// <summary>
		/// Button handlers; menuHandler, nextHandler and relativeHandler serve the three-button
		/// layout, oldMenuHandler the single button.
		/// </summary>
		private KWButtonEventHandler oldMenuHandler, menuHandler, nextHandler, relativeHandler;
		private KMouseMoveEventHandler trackingHandler;

		private PPath mvcenterRegion, translateIRegion, translateORegion;
		private PPath rotateSERegion, rotateNERegion, rotateSWRegion, rotateNWRegion;
		private PPath rotateSEDisk, rotateNEDisk, rotateSWDisk, rotateNWDisk;
		private PPath transrotIRegion, transrotORegion;
		private PPath uscaleSERegion, uscaleNERegion, uscaleSWRegion, uscaleNWRegion;
		private PPath outlineRegion;
		private PPath scaleERegion, scaleWRegion, scaleNRegion, scaleSRegion;
		private PPath mboCircle, mboDisk, mbCircle, mbDisk, nbCircle, nbDisk, rbCircle, rbDisk;
		private PText rbText;

		/// <summary>
		/// Normal fill of each region, which the Enabled setter restores after a disabled spell.
		/// </summary>
		private Brush mvcenterRegionBrush, translateIRegionBrush, translateORegionBrush;
		private Brush rotateSERegionBrush, rotateNERegionBrush, rotateSWRegionBrush, rotateNWRegionBrush;
		private Brush rotateSEDiskBrush, rotateNEDiskBrush, rotateSWDiskBrush, rotateNWDiskBrush;
		private Brush transrotIRegionBrush, transrotORegionBrush;
		private Brush uscaleSERegionBrush, uscaleNERegionBrush, uscaleSWRegionBrush, uscaleNWRegionBrush;
		private Brush outlineRegionBrush;
		private Brush scaleERegionBrush, scaleWRegionBrush, scaleNRegionBrush, scaleSRegionBrush;
		private Brush mbCircleBrush, mbDiskBrush, nbCircleBrush, nbDiskBrush, rbCircleBrush, rbDiskBrush;

		/// <summary>
		/// State of a press on the next button, and below on the relative button: where it began,
		/// the index at that moment (-1 outside a press), and whether a drag has already moved the
		/// index, which cancels the click action.
		/// </summary>
		private PointF nextStartPosition;
		private int nextStartIdx;
		private bool nextStartDragged;
		private PointF depthStartPosition;
		private int depthStartIdx;
		private bool depthStartDragged;

		/// <summary>
		/// Alpha for fills and for lines in the palette; some colours use one and a half or two
		/// times these values.
		/// </summary>
		private static readonly int ALPHA = 64;
		private static readonly int LINE_ALPHA = 128;
		/// <summary>
		/// Factor and divisors applied to the handle half-width R; with R = 50 they give features
		/// of 20, pens of 2 and a centre dot radius of 5.
		/// </summary>
		private static readonly float FEATURE_SIZE = 0.4f;
		private static readonly float PEN_WIDTH_DIVISOR = 25f;
		private static readonly float CENTER_DOT_RADIUS_DIVISOR = 10f;
		
		//MenuItems Resources
		private static ICollection __CreateMenuIcon()
		{
			// Builds a 23 by 24 icon: three copies of the embedded image stacked 8 apart at y = 1,
			// 9 and 17, black dividers at y = 8 and 16, and a transparent box with a black border.
			// The array lists dividers and box before the images, so when added in that order the
			// images draw on top.
			Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("ALDEREN.KSketch.Resources.squiggle.png");
			Image img = Image.FromStream(st);

			PImage i1 = new PImage (img);
			i1.TranslateBy(1,1);
			PImage i2 = new PImage (img);
			i2.TranslateBy(1,9);
			PImage i3 = new PImage (img);
			i3.TranslateBy(1,17);
			PPath bbounds = new PPath();	//must have same bounds as menu items, to set under them
			bbounds.AddRectangle(0,0,23,24);
			bbounds.Brush = Brushes.Transparent;
			bbounds.Pen = new Pen(Brushes.Black, 2);

			Brush dividerBrush = Brushes.Black;
			Pen dividerPen = new Pen(Brushes.Black, 2);
			PPath divider1 = PPath.CreateLine(0,8,23,8);
			divider1.Brush = dividerBrush;
			divider1.Pen = dividerPen;
			PPath divider2 = PPath.CreateLine(0,16,23,16);
			divider2.Brush = dividerBrush;
			divider2.Pen = dividerPen;

			return new PNode[] {divider1, divider2, bbounds, i1, i2, i3};	
		}
		
		/// <summary>
		/// Raised by the Move and Rotate menu items with the drag handler that should take the next
		/// drag; nothing happens when there is no subscriber.
		/// </summary>
		public event KDragHandlerDelegate ActivateSingleDragHandler;

		/// <summary>
		/// Builds the palette, the node tree shown in the field comment, every hit region with its
		/// handler, and the menu items. The widget starts enabled but inactive and stays off the
		/// canvas until Show; the -1 values mark that no update, interaction or button press has
		/// happened yet.
		/// </summary>
		public KSelectionWidget(KCanvas canvas)
		{
			this.canvas = canvas;
			updateTime = -1;
			intrStartTime = -1;
			nextStartIdx = -1;
			depthStartIdx = -1;

			// Sizes: R is the half-width of the handle; features, pens and the centre dot scale
			// with it.
			float R = 50f;
			// With R = 50: f = 20 is the translate disk radius, pw = 2 the pen width, dot = 5, and
			// br = 10 is a button radius and the depth of a scale band.
			float f = R * FEATURE_SIZE;
			float pw = R / PEN_WIDTH_DIVISOR;
			float dot = R / CENTER_DOT_RADIUS_DIVISOR;
			float br = f / 2;

			sdBlueBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA, 70, 70, 180));
			dkBlueBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA, 0, 0, 139));
			dkdkBlueBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA * 3 / 2, 0, 0, 80));
			mdBlueBrush = new SolidBrush(Color.FromArgb(ALPHA * 2, 65, 105, 225));
			ltBlueBrush = new SolidBrush(Color.FromArgb(ALPHA, 135, 206, 250));
			dkdkGreenBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA * 3 / 2, 0, 80, 0));
			dkGreenBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA, 0, 120, 0));
			mdGreenBrush = new SolidBrush(Color.FromArgb(ALPHA, 60, 179, 113));
			// Alpha of 1 gives a fill that is practically invisible but not null.
			clearBrush = new SolidBrush(Color.FromArgb(1, 255, 255, 255));
			dkRedBrush = new SolidBrush(Color.FromArgb(LINE_ALPHA, 180, 0, 0));
			ltRedBrush = new SolidBrush(Color.FromArgb(ALPHA * 2, 255, 120, 120));

			dkBluePen = new Pen(Color.FromArgb(LINE_ALPHA, 0, 0, 139), pw);
			mdBluePen = new Pen(Color.FromArgb(LINE_ALPHA, 65, 105, 225), pw);
			ltBluePen = new Pen(Color.FromArgb(LINE_ALPHA, 135, 206, 250), pw);
			dkGreenPen = new Pen(Color.FromArgb(LINE_ALPHA, 0, 120, 0), pw);
			mdGreenPen = new Pen(Color.FromArgb(LINE_ALPHA, 60, 179, 113), pw);

			// Own instances of the stock cursors, so the finalizer may dispose them.
			arrowCursor = new Cursor(Cursors.Arrow.Handle);
			mvcenterCursor = new Cursor(Cursors.Cross.Handle);
			rotateCursor = new Cursor(Cursors.Hand.Handle);
			scalehCursor = new Cursor(Cursors.SizeWE.Handle);
			scalevCursor = new Cursor(Cursors.SizeNS.Handle);
			scaleneCursor = new Cursor(Cursors.SizeNESW.Handle);
			scaleseCursor = new Cursor(Cursors.SizeNWSE.Handle);
			translateCursor = new Cursor(Cursors.SizeAll.Handle);
			transrotCursor = new Cursor(Cursors.SizeAll.Handle);

			// Most region fills alias palette brushes; these fields are what the Enabled setter
			// puts back.
			mvcenterRegionBrush = dkdkBlueBrush;
			translateIRegionBrush = ltBlueBrush;
			translateORegionBrush = dkBlueBrush;
			rotateSERegionBrush = rotateNERegionBrush = rotateSWRegionBrush = rotateNWRegionBrush = dkBlueBrush;
			rotateSEDiskBrush = rotateNEDiskBrush = rotateSWDiskBrush = rotateNWDiskBrush = clearBrush;
			transrotIRegionBrush = mdGreenBrush;
			transrotORegionBrush = dkGreenBrush;
			uscaleSERegionBrush = uscaleNERegionBrush = uscaleSWRegionBrush = uscaleNWRegionBrush = dkGreenBrush;
			outlineRegionBrush = dkBlueBrush;
			scaleERegionBrush = scaleWRegionBrush = scaleNRegionBrush = scaleSRegionBrush = ltBlueBrush;
			mbCircleBrush = nbCircleBrush = rbCircleBrush = dkBlueBrush;
			mbDiskBrush = nbDiskBrush = rbDiskBrush = ltBlueBrush;

			// Handle: the rotate quadrants lie at the bottom, the scale bands and corners over
			// them, then the trans-rot ring, the translate disk and the centre dot on top.
			rotateSEDisk = __Region(PPath.CreateRectangle(0, 0, R, R), rotateSEDiskBrush, null, true);
			rotateNEDisk = __Region(PPath.CreateRectangle(0, -R, R, R), rotateNEDiskBrush, null, true);
			rotateSWDisk = __Region(PPath.CreateRectangle(-R, 0, R, R), rotateSWDiskBrush, null, true);
			rotateNWDisk = __Region(PPath.CreateRectangle(-R, -R, R, R), rotateNWDiskBrush, null, true);
			// Arcs between R - 2pw = 46 and R = 50, each 50 degrees wide and centred on a
			// diagonal; with y pointing down, 20 to 70 degrees is the south-east corner. They are
			// drawn but not pickable, so the quadrant squares underneath take the rotate drags.
			rotateSERegion = __Region(PPath.CreatePolygon(__Ring(R - 2 * pw, R, 20, 70)), rotateSERegionBrush, null, false);
			rotateNERegion = __Region(PPath.CreatePolygon(__Ring(R - 2 * pw, R, -70, -20)), rotateNERegionBrush, null, false);
			rotateSWRegion = __Region(PPath.CreatePolygon(__Ring(R - 2 * pw, R, 110, 160)), rotateSWRegionBrush, null, false);
			rotateNWRegion = __Region(PPath.CreatePolygon(__Ring(R - 2 * pw, R, 200, 250)), rotateNWRegionBrush, null, false);
			// Bands br deep just outside each edge; with R = 50 the east band spans x 50 to 60 and
			// y -40 to 40, leaving the corners to the uniform-scale squares.
			scaleERegion = __Region(PPath.CreateRectangle(R, -R + br, br, 2 * (R - br)), scaleERegionBrush, mdGreenPen, true);
			scaleWRegion = __Region(PPath.CreateRectangle(-R - br, -R + br, br, 2 * (R - br)), scaleWRegionBrush, mdGreenPen, true);
			scaleNRegion = __Region(PPath.CreateRectangle(-R + br, -R - br, 2 * (R - br), br), scaleNRegionBrush, mdGreenPen, true);
			scaleSRegion = __Region(PPath.CreateRectangle(-R + br, R, 2 * (R - br), br), scaleSRegionBrush, mdGreenPen, true);
			// Squares 2br wide centred on each corner, for example (40, 40) to (60, 60) for
			// south-east.
			uscaleSERegion = __Region(PPath.CreateRectangle(R - br, R - br, 2 * br, 2 * br), uscaleSERegionBrush, dkGreenPen, true);
			uscaleNERegion = __Region(PPath.CreateRectangle(R - br, -R - br, 2 * br, 2 * br), uscaleNERegionBrush, dkGreenPen, true);
			uscaleSWRegion = __Region(PPath.CreateRectangle(-R - br, R - br, 2 * br, 2 * br), uscaleSWRegionBrush, dkGreenPen, true);
			uscaleNWRegion = __Region(PPath.CreateRectangle(-R - br, -R - br, 2 * br, 2 * br), uscaleNWRegionBrush, dkGreenPen, true);
			// Trans-rot ring from f to 1.6f (20 to 32) with a rim to 34, translate disk of radius
			// 20 with a rim from 18, centre dot of radius 5 and its hit disk of radius 10. The
			// rims are drawn only, never picked.
			transrotIRegion = __Region(PPath.CreatePolygon(__Ring(f, 1.6f * f, 0, 360)), transrotIRegionBrush, null, true);
			transrotORegion = __Region(PPath.CreatePolygon(__Ring(1.6f * f, 1.6f * f + pw, 0, 360)), transrotORegionBrush, null, false);
			translateIRegion = __Region(PPath.CreatePolygon(__Ring(0, f, 0, 360)), translateIRegionBrush, null, true);
			translateORegion = __Region(PPath.CreatePolygon(__Ring(f - pw, f, 0, 360)), translateORegionBrush, null, false);
			mvcenterRegion = __Region(PPath.CreatePolygon(__Ring(0, dot, 0, 360)), mvcenterRegionBrush, null, true);
			mvcenterIntRegion = __Region(PPath.CreatePolygon(__Ring(0, 2 * dot, 0, 360)), clearBrush, null, true);
			mvcenterNodeActive = false;

			handleNode = new PNode();
			// Child order is stacking order: later children draw over earlier ones and are picked
			// first, so where regions overlap the inner control wins.
			foreach (PNode n in new PNode[] {rotateSEDisk, rotateNEDisk, rotateSWDisk, rotateNWDisk,
				rotateSERegion, rotateNERegion, rotateSWRegion, rotateNWRegion,
				scaleERegion, scaleWRegion, scaleNRegion, scaleSRegion,
				uscaleSERegion, uscaleNERegion, uscaleSWRegion, uscaleNWRegion,
				transrotIRegion, transrotORegion, translateIRegion, translateORegion, mvcenterRegion})
			{
				handleNode.AddChild(n);
			}

			// Buttons sit right of the handle and do not turn with it: one menu button for the
			// new handle, menu, next and relative (depth) buttons for the old one.
			float bx = R + 2 * br + 4;
			// Each button is a pickable disk of radius br with a non-pickable rim ring added as
			// its child.
			mboCircle = __Region(PPath.CreatePolygon(__Ring(br - pw, br, 0, 360)), dkBlueBrush, null, false);
			mboDisk = __Region(PPath.CreatePolygon(__Ring(0, br, 0, 360)), ltBlueBrush, null, true);
			mbCircle = __Region(PPath.CreatePolygon(__Ring(br - pw, br, 0, 360)), mbCircleBrush, null, false);
			mbDisk = __Region(PPath.CreatePolygon(__Ring(0, br, 0, 360)), mbDiskBrush, null, true);
			nbCircle = __Region(PPath.CreatePolygon(__Ring(br - pw, br, 0, 360)), nbCircleBrush, null, false);
			nbDisk = __Region(PPath.CreatePolygon(__Ring(0, br, 0, 360)), nbDiskBrush, null, true);
			rbCircle = __Region(PPath.CreatePolygon(__Ring(br - pw, br, 0, 360)), rbCircleBrush, null, false);
			rbDisk = __Region(PPath.CreatePolygon(__Ring(0, br, 0, 360)), rbDiskBrush, null, true);
			// Depth label written by CheckRelative; not pickable, so presses on it reach the disk
			// below.
			rbText = new PText("0");
			rbText.Pickable = false;
			rbText.TranslateBy(-br / 2, -br);
			rbDisk.AddChild(rbText);
			mboDisk.AddChild(mboCircle);
			mbDisk.AddChild(mbCircle);
			nbDisk.AddChild(nbCircle);
			rbDisk.AddChild(rbCircle);
			// The single button goes to (74, 0); the three buttons go to (74, -25), (74, 0) and
			// (74, 25), 2.5br apart.
			mboDisk.TranslateBy(bx, 0);
			mbDisk.TranslateBy(bx, -2.5f * br);
			nbDisk.TranslateBy(bx, 0);
			rbDisk.TranslateBy(bx, 2.5f * br);
			oldMenuPos = new Point((int)bx, 0);
			newMenuPos = new Point((int)bx, (int)(-2.5f * br));

			// Two alternative button layouts; Show makes one visible and pickable according to
			// NewHandle.
			oneButtonNode = new PNode();
			oneButtonNode.AddChild(mboDisk);
			threeButtonNode = new PNode();
			threeButtonNode.AddChild(mbDisk);
			threeButtonNode.AddChild(nbDisk);
			threeButtonNode.AddChild(rbDisk);

			// The tracking area only takes input in floating mode; the canvas hands it its pen
			// handlers.
			trackingRect = new RectangleF(-3 * R, -3 * R, 6 * R, 6 * R);
			trackingNode = __Region(PPath.CreateRectangle(trackingRect.X, trackingRect.Y, trackingRect.Width, trackingRect.Height), null, null, false);

			manipulatorNode = new PNode();
			manipulatorNode.AddChild(handleNode);
			manipulatorNode.AddChild(oneButtonNode);
			manipulatorNode.AddChild(threeButtonNode);
			manipulatorNode.AddChild(trackingNode);

			// The outline ring is round, so it need not turn with the handle.
			outlineRegion = __Region(PPath.CreatePolygon(__Ring(R - pw / 2, R + pw / 2, 0, 360)), outlineRegionBrush, null, false);
			// Neither rbNode nor mainNode is pickable, so the outline never takes input; mainNode
			// is the node that tracking moves.
			PNode rbNode = new PNode();
			rbNode.Pickable = false;
			rbNode.AddChild(outlineRegion);
			mainNode = new PNode();
			mainNode.Pickable = false;
			mainNode.AddChild(rbNode);

			// Added second, so the manipulator draws over the outline.
			AddChild(mainNode);
			AddChild(manipulatorNode);

			// Handlers start disabled; Show enables them. The rotate-handle drag is only armed
			// through the menu, so it stays enabled.
			translateHandler = __Listen(translateIRegion, new KWTranslateEventHandler(false, canvas, this, translateCursor, translateCursor, translateIRegion, mdBlueBrush, ltRedBrush));
			transrotHandler = __Listen(transrotIRegion, new KWTransRotEventHandler(false, canvas, this, transrotCursor, transrotCursor, transrotIRegion, dkGreenBrush, ltRedBrush));
			rotateseHandler = __Listen(rotateSEDisk, new KWRotateEventHandler(false, canvas, this, rotateCursor, rotateCursor, rotateSEDisk, ltBlueBrush, ltRedBrush));
			rotateneHandler = __Listen(rotateNEDisk, new KWRotateEventHandler(false, canvas, this, rotateCursor, rotateCursor, rotateNEDisk, ltBlueBrush, ltRedBrush));
			rotateswHandler = __Listen(rotateSWDisk, new KWRotateEventHandler(false, canvas, this, rotateCursor, rotateCursor, rotateSWDisk, ltBlueBrush, ltRedBrush));
			rotatenwHandler = __Listen(rotateNWDisk, new KWRotateEventHandler(false, canvas, this, rotateCursor, rotateCursor, rotateNWDisk, ltBlueBrush, ltRedBrush));
			scaleeHandler = __Listen(scaleERegion, new KWScaleEventHandler(false, canvas, this, scalehCursor, scalehCursor, scaleERegion, mdBlueBrush, ltRedBrush, KScaleType.Horizontal));
			scalewHandler = __Listen(scaleWRegion, new KWScaleEventHandler(false, canvas, this, scalehCursor, scalehCursor, scaleWRegion, mdBlueBrush, ltRedBrush, KScaleType.Horizontal));
			scalenHandler = __Listen(scaleNRegion, new KWScaleEventHandler(false, canvas, this, scalevCursor, scalevCursor, scaleNRegion, mdBlueBrush, ltRedBrush, KScaleType.Vertical));
			scalesHandler = __Listen(scaleSRegion, new KWScaleEventHandler(false, canvas, this, scalevCursor, scalevCursor, scaleSRegion, mdBlueBrush, ltRedBrush, KScaleType.Vertical));
			scaleseHandler = __Listen(uscaleSERegion, new KWScaleEventHandler(false, canvas, this, scaleseCursor, scaleseCursor, uscaleSERegion, dkdkGreenBrush, dkRedBrush, KScaleType.Uniform));
			scalenwHandler = __Listen(uscaleNWRegion, new KWScaleEventHandler(false, canvas, this, scaleseCursor, scaleseCursor, uscaleNWRegion, dkdkGreenBrush, dkRedBrush, KScaleType.Uniform));
			scaleneHandler = __Listen(uscaleNERegion, new KWScaleEventHandler(false, canvas, this, scaleneCursor, scaleneCursor, uscaleNERegion, dkdkGreenBrush, dkRedBrush, KScaleType.Uniform));
			scaleswHandler = __Listen(uscaleSWRegion, new KWScaleEventHandler(false, canvas, this, scaleneCursor, scaleneCursor, uscaleSWRegion, dkdkGreenBrush, dkRedBrush, KScaleType.Uniform));
			mvcenterHandler = __Listen(mvcenterRegion, new KMvcenterEventHandler(false, this, mvcenterCursor, mvcenterCursor, mvcenterRegion, sdBlueBrush));
			rotHandleHandler = new KRotateHandleEventHandler(true, this, rotateCursor, rotateCursor, null, null);

			// Both menu buttons share one click handler, which chooses the menu position from
			// NewHandle.
			oldMenuHandler = (KWButtonEventHandler)__Listen(mboDisk, new KWButtonEventHandler(false, this, arrowCursor, mboDisk, mdBlueBrush));
			oldMenuHandler.ButtonClicked += new KDelegate(menuHandler_ButtonClicked);
			menuHandler = (KWButtonEventHandler)__Listen(mbDisk, new KWButtonEventHandler(false, this, arrowCursor, mbDisk, mdBlueBrush));
			menuHandler.ButtonClicked += new KDelegate(menuHandler_ButtonClicked);
			// Next and relative buttons also watch presses and drags, so dragging steps through
			// indices and a press that dragged is not also taken as a click.
			nextHandler = (KWButtonEventHandler)__Listen(nbDisk, new KWButtonEventHandler(false, this, scalehCursor, nbDisk, mdBlueBrush));
			nextHandler.ButtonClicked += new KDelegate(nextHandler_ButtonClicked);
			nextHandler.MouseDown += new KInputDelegate(nextHandler_MouseDown);
			nextHandler.MouseUp += new KInputDelegate(nextHandler_MouseUp);
			nextHandler.MouseDrag += new KInputDelegate(nextHandler_MouseDrag);
			relativeHandler = (KWButtonEventHandler)__Listen(rbDisk, new KWButtonEventHandler(false, this, scalevCursor, rbDisk, mdBlueBrush));
			relativeHandler.ButtonClicked += new KDelegate(relativeHandler_ButtonClicked);
			relativeHandler.MouseDown += new KInputDelegate(relativeHandler_MouseDown);
			relativeHandler.MouseUp += new KInputDelegate(relativeHandler_MouseUp);
			relativeHandler.MouseDrag += new KInputDelegate(relativeHandler_MouseDrag);

			// Reports pointer moves over trackingNode to trackingHandler_MouseMoved.
			trackingHandler = new KMouseMoveEventHandler(mainNode);
			trackingHandler.MouseMoved += new KPointFDelegate(trackingHandler_MouseMoved);
			trackingNode.AddInputEventListener(trackingHandler);

			miMove = new MenuItem("Move", new EventHandler(miMove_Click));
			miRotate = new MenuItem("Rotate", new EventHandler(miRotate_Click));
			miSelNext = new MenuItem("Select next", new EventHandler(miSelNext_Click));
			miSelMotions = new MenuItem("Select motions", new EventHandler(miSelMotions_Click));
			miInsertLevelAbove = new MenuItem("Insert level above", new EventHandler(miInsertLevelAbove_Click));
			miRemoveLevel = new MenuItem("Remove level", new EventHandler(miRemoveLevel_Click));
			miFixLastMotion = new MenuItem("Fix last motion", new EventHandler(miFixLastMotion_Click));
			miFront = new MenuItem("Front", new EventHandler(miFront_Click));
			miBack = new MenuItem("Back", new EventHandler(miBack_Click));
			miForward = new MenuItem("Forward", new EventHandler(miForward_Click));
			miBackward = new MenuItem("Backward", new EventHandler(miBackward_Click));

			enabled = true;
			active = false;
		}

		/// <summary>
		/// Points of a ring sector between radii r1 and r2 from angle a1 to a2 (degrees, 10-degree
		/// steps): the outer arc forward, then the inner arc back. r1 = 0 gives a disk.
		/// </summary>
		private static PointF[] __Ring(float r1, float r2, float a1, float a2)
		{
			// n is the number of 10-degree steps, rounded up, and the sweep is split evenly into n
			// parts: for 20 to 70 degrees n = 5, giving 6 outer and 6 inner points, 12 in all; a
			// full turn gives n = 36 and 74 points. Writing inner point i at index 2n + 1 - i
			// lists the inner arc backwards, so the polygon goes out along one arc and back along
			// the other without crossing itself.
			int n = (int)Math.Ceiling((a2 - a1) / 10f);
			PointF[] pts = new PointF[2 * (n + 1)];
			for (int i = 0; i <= n; i++)
			{
				double a = (a1 + (a2 - a1) * i / n) * Math.PI / 180;
				pts[i] = new PointF((float)(r2 * Math.Cos(a)), (float)(r2 * Math.Sin(a)));
				pts[2 * n + 1 - i] = new PointF((float)(r1 * Math.Cos(a)), (float)(r1 * Math.Sin(a)));
			}
			return pts;
		}

		/// <summary>
		/// Sets fill, outline and pickability and returns the same path, so creating and styling a
		/// region fits in one expression.
		/// </summary>
		private static PPath __Region(PPath path, Brush brush, Pen pen, bool pickable)
		{
			path.Brush = brush;
			path.Pen = pen;
			path.Pickable = pickable;
			return path;
		}

		/// <summary>
		/// Attaches the handler to the node and returns it for storing; callers cast it back to the
		/// button type where needed.
		/// </summary>
		private static PStylusDragSequenceEventHandler __Listen(PNode node, PStylusDragSequenceEventHandler handler)
		{
			node.AddInputEventListener(handler);
			return handler;
		}

		/// <summary>
		/// Disposes the palette brushes, pens and cursors; region brush fields alias palette
		/// brushes and are released with them. This happens only when the garbage collector
		/// finalizes the widget.
		/// </summary>
		~KSelectionWidget()
		{
				sdBlueBrush.Dispose();
				dkBlueBrush.Dispose();
				dkdkBlueBrush.Dispose();
				mdBlueBrush.Dispose();
				ltBlueBrush.Dispose();
				dkGreenBrush.Dispose();
				dkdkGreenBrush.Dispose();
				mdGreenBrush.Dispose();
				clearBrush.Dispose();
				dkRedBrush.Dispose();
				ltRedBrush.Dispose();

				dkBluePen.Dispose();
				mdBluePen.Dispose();
				ltBluePen.Dispose();
				dkGreenPen.Dispose();
				mdGreenPen.Dispose();

				arrowCursor.Dispose();
				mvcenterCursor.Dispose();
				rotateCursor.Dispose();
				scalehCursor.Dispose();
				scalevCursor.Dispose();
				scaleneCursor.Dispose();
				scaleseCursor.Dispose();
				translateCursor.Dispose();
				transrotCursor.Dispose();
		}

		/// <summary>
		/// Builds a fresh menu at each opening, taking item fields in a fixed order and skipping
		/// null ones; the four layer items are added only while ShowLayerControls is set.
		/// </summary>
		private ContextMenu CreateMenu()
		{
			ArrayList menuItems = new ArrayList(8);
			if(miMove != null)
			{
				menuItems.Add(miMove);
			}
			if(miRotate != null)
			{
				menuItems.Add(miRotate);
			}
			if(miSelNext != null)
			{
				menuItems.Add(miSelNext);
			}
			if(miSelMotions != null)
			{
				menuItems.Add(miSelMotions);
			}
			if(miInsertLevelAbove != null)
			{
				menuItems.Add(miInsertLevelAbove);
			}
			if(miRemoveLevel != null)
			{
				menuItems.Add(miRemoveLevel);
			}
			if(miFixLastMotion != null)
			{
				menuItems.Add(miFixLastMotion);
			}
	        if(canvas.AppState.ShowLayerControls)
         	{
          	if(miFront != null)
          	{
           	 menuItems.Add(miFront);
          	}
				
				if(miBack != null)
          	{
           	 menuItems.Add(miBack);
          	}
 
	         if(miForward != null)
      	   {
          	 menuItems.Add(miForward);
         	}
    	   	
				if(miBackward != null)
         	{
            menuItems.Add(miBackward);
         	}
         }

			return new ContextMenu((MenuItem[])menuItems.ToArray(typeof(MenuItem)));
		}


		/// <summary>
		/// Center is the translation part of the widget's own matrix, which Update and
		/// ContinueInteracting set.
		/// </summary>
		public KChange ConfigurationChange { get { return change; } }
		public PointF Center { get { return Matrix.Offset; } }
		/// <summary>
		/// The setter keeps a clone of the given matrix, or null, so later changes to the caller's
		/// matrix do not reach it. IntrChange and IntrMoveChange read it whenever they are asked
		/// for a matrix, so it always carries the latest interaction step.
		/// </summary>
		private Matrix InteractionMatrix
		{
			get
			{
				return intrMatrix;
			}
			set
			{
				if(value == null)
				{
					intrMatrix = null;
				}
				else
				{
					intrMatrix = value.Clone();
				}
			}
		}
		/// <summary>
		/// Rotation lives on handleNode only, so buttons and outline keep their orientation. The
		/// setter writes the adjusted matrix back through the node's Matrix property so the node
		/// takes the new value.
		/// </summary>
		public float HandleRotation {
			get { return handleNode.Matrix.Rotation; }
			set {
				PMatrix m = handleNode.Matrix;
				m.Rotation = value;
				handleNode.Matrix = m;
			}
		}

		/// <summary>
		/// Changes brushes only: regions get their normal fills back, or turn dark gray or
		/// unfilled; handlers stay as they are. Assigning the current value does nothing.
		/// </summary>
		public bool Enabled {
			get {return enabled;}
			set {
				if (enabled != value)
				{
					enabled = value;
					if (enabled)
					{
						mvcenterRegion.Brush = mvcenterRegionBrush;
						translateIRegion.Brush = translateIRegionBrush;
						translateORegion.Brush = translateORegionBrush;
						rotateSERegion.Brush = rotateSERegionBrush;
						rotateNERegion.Brush = rotateNERegionBrush;
						rotateSWRegion.Brush = rotateSWRegionBrush;
						rotateNWRegion.Brush = rotateNWRegionBrush;
						rotateSEDisk.Brush = rotateSEDiskBrush;
						rotateNEDisk.Brush = rotateNEDiskBrush;
						rotateSWDisk.Brush = rotateSWDiskBrush;
						rotateNWDisk.Brush = rotateNWDiskBrush;
						transrotIRegion.Brush = transrotIRegionBrush;
						transrotORegion.Brush = transrotORegionBrush;
						uscaleSERegion.Brush = uscaleSERegionBrush;
						uscaleNERegion.Brush = uscaleNERegionBrush;
						uscaleSWRegion.Brush = uscaleSWRegionBrush;
						uscaleNWRegion.Brush = uscaleNWRegionBrush;
						outlineRegion.Brush = outlineRegionBrush;
						scaleERegion.Brush = scaleERegionBrush;
						scaleWRegion.Brush = scaleWRegionBrush;
						scaleNRegion.Brush = scaleNRegionBrush;
						scaleSRegion.Brush = scaleSRegionBrush;

						mbCircle.Brush = mbCircleBrush;
						mbDisk.Brush = mbDiskBrush;
						nbCircle.Brush = nbCircleBrush;
						nbDisk.Brush = nbDiskBrush;
						rbCircle.Brush = rbCircleBrush;
						rbDisk.Brush = rbDiskBrush;
					}
					else
					{
						mvcenterRegion.Brush = Brushes.DarkGray;
						translateIRegion.Brush = null;
						translateORegion.Brush = Brushes.DarkGray;
						rotateSERegion.Brush = Brushes.DarkGray;
						rotateNERegion.Brush = Brushes.DarkGray;
						rotateSWRegion.Brush = Brushes.DarkGray;
						rotateNWRegion.Brush = Brushes.DarkGray;
						rotateSEDisk.Brush = null;
						rotateNEDisk.Brush = null;
						rotateSWDisk.Brush = null;
						rotateNWDisk.Brush = null;
						transrotIRegion.Brush = null;
						transrotORegion.Brush = Brushes.DarkGray;
						uscaleSERegion.Brush = Brushes.DarkGray;
						uscaleNERegion.Brush = Brushes.DarkGray;
						uscaleSWRegion.Brush = Brushes.DarkGray;
						uscaleNWRegion.Brush = Brushes.DarkGray;
						outlineRegion.Brush = Brushes.DarkGray;
						scaleERegion.Brush = null;
						scaleWRegion.Brush = null;
						scaleNRegion.Brush = null;
						scaleSRegion.Brush = null;

						mbCircle.Brush = Brushes.DarkGray;
						mbDisk.Brush = null;
						nbCircle.Brush = Brushes.DarkGray;
						nbDisk.Brush = null;
						rbCircle.Brush = Brushes.DarkGray;
						rbDisk.Brush = null;
					}
				}
			}
		}
		/// <summary>
		/// Fixed to false, so CheckRelative always takes its non-floating branch.
		/// </summary>
		private bool Floating { get { return false; } }

		/// <summary>
		/// Swaps the listener on trackingNode, removing the old one before adding the new, so at
		/// most one collection listener sits there; assigning the current value does nothing and
		/// null just removes it.
		/// </summary>
		public PInputEventListener CollectionHandler {
			get { return collectionHandler; }
			set {
				if (collectionHandler != value)
				{
					if (collectionHandler != null)
					{
						trackingNode.RemoveInputEventListener(collectionHandler);
					}
					collectionHandler = value;
					if (collectionHandler != null)
					{
						trackingNode.AddInputEventListener(collectionHandler);
					}
				}
			}
		}

		/// <summary>
		/// Same swap as CollectionHandler, for the selection listener.
		/// </summary>
		public PInputEventListener SelectionHandler {
			get { return selectionHandler; }
			set
			{
				if (selectionHandler != value)
				{
					if (selectionHandler != null)
					{
						trackingNode.RemoveInputEventListener(selectionHandler);
					}
					selectionHandler = value;
					if (selectionHandler != null)
					{
						trackingNode.AddInputEventListener(selectionHandler);
					}
				}
			}
		}

		/// <summary>
		/// Same swap as CollectionHandler, for the erase listener.
		/// </summary>
		public PInputEventListener EraseHandler {
			get { return eraseHandler; }
			set
			{
				if (eraseHandler != value)
				{
					if (eraseHandler != null)
					{
						trackingNode.RemoveInputEventListener(eraseHandler);
					}
					eraseHandler = value;
					if (eraseHandler != null)
					{
						trackingNode.AddInputEventListener(eraseHandler);
					}
				}
			}
		}

		/// <summary>
		/// Same swap as CollectionHandler, for the enter-leave listener.
		/// </summary>
		public PInputEventListener EnterLeaveHandler {
			get { return enterLeaveHandler; }
			set
			{
				if (enterLeaveHandler != value)
				{
					if (enterLeaveHandler != null)
					{
						trackingNode.RemoveInputEventListener(enterLeaveHandler);
					}
					enterLeaveHandler = value;
					if (enterLeaveHandler != null)
					{
						trackingNode.AddInputEventListener(enterLeaveHandler);
					}
				}
			}
		}

		public void Reset()
		{

		}

		/// <summary>
		/// A null selection or one without graphics clears the widget; otherwise Update places it,
		/// and Update can still hide it when the selection reports no active interaction at the
		/// current time.
		/// </summary>
		public void Select(KSelection sel)
		{
			selection = sel;
			if ((selection != null) && (0 != selection.GraphicsCount))
			{
				Update();
			}
			else
			{
				Clear();
			}
		}

		/// <summary>
		/// Hides first and then drops the selection and change, so a later Update without a new
		/// Select finds no selection and hides again.
		/// </summary>
		public void Clear()
		{
			Hide();
			change = null;
			selection = null;
		}

		/// <summary>
		/// Only the pickable part is hidden; the outline under mainNode stays visible.
		/// </summary>
		public void HideManipulator()
		{
			if (manipulatorNode.Visible)
			{
				manipulatorNode.Visible = false;
			}
		}

		public void ShowManipulator()
		{
			if (!manipulatorNode.Visible)
			{
				manipulatorNode.Visible = true;
			}
		}

		/// <summary>
		/// The active flag pairs Hide with Show, so the widget is removed from the foreground at
		/// most once per Show. All nineteen region and button handlers, both layouts included, are
		/// disabled together; rotHandleHandler is left as it is.
		/// </summary>
		public void Hide()
		{
			if (active)
			{
				canvas.ForegroundNode.RemoveChild(this);

				mvcenterHandler.Enabled = false;
				rotateneHandler.Enabled = false;
				rotateseHandler.Enabled = false;
				rotatenwHandler.Enabled = false;
				rotateswHandler.Enabled = false;
				scalenHandler.Enabled = false;
				scalesHandler.Enabled = false;
				scaleeHandler.Enabled = false;
				scalewHandler.Enabled = false;
				scaleneHandler.Enabled = false;
				scaleseHandler.Enabled = false;
				scalenwHandler.Enabled = false;
				scaleswHandler.Enabled = false;
				translateHandler.Enabled = false;
				transrotHandler.Enabled = false;
				oldMenuHandler.Enabled = false;
				menuHandler.Enabled = false;
				nextHandler.Enabled = false;
				relativeHandler.Enabled = false;

				active = false;
			}
		}

		/// <summary>
		/// Adds the widget to the foreground once and enables the fifteen region handlers plus the
		/// buttons of one layout: the three buttons when NewHandle is off, the single button when
		/// it is on.
		/// </summary>
		public void Show()
		{
			if (!active)
			{
				canvas.ForegroundNode.AddChild(this);

				if (!canvas.AppState.NewHandle)
				{
					oneButtonNode.Visible = false;
					oneButtonNode.ChildrenPickable = false;
					threeButtonNode.Visible = true;
					threeButtonNode.ChildrenPickable = true;

					menuHandler.Enabled = true;
					nextHandler.Enabled = true;
					relativeHandler.Enabled = true;
				}
				else
				{
					oneButtonNode.Visible = true;
					oneButtonNode.ChildrenPickable = true;
					threeButtonNode.Visible = false;
					threeButtonNode.ChildrenPickable = false;

					oldMenuHandler.Enabled = true;
				}

				if (mvcenterNodeActive)
				{
					handleNode.RemoveChild(mvcenterIntRegion);
					mvcenterNodeActive = false;
				}

				mvcenterHandler.Enabled = true;
				rotateneHandler.Enabled = true;
				rotateseHandler.Enabled = true;
				rotatenwHandler.Enabled = true;
				rotateswHandler.Enabled = true;
				scalenHandler.Enabled = true;
				scalesHandler.Enabled = true;
				scaleeHandler.Enabled = true;
				scalewHandler.Enabled = true;
				scaleneHandler.Enabled = true;
				scaleseHandler.Enabled = true;
				scalenwHandler.Enabled = true;
				scaleswHandler.Enabled = true;
				translateHandler.Enabled = true;
				transrotHandler.Enabled = true;

				active = true;
			}
		}

		/// <summary>
		/// Reads the selection's centre, angle and active flag at the current time index. An
		/// inactive result hides the widget and stops; otherwise the widget's matrix gets only the
		/// translation, the angle goes to the handle, and Show is called. Show does nothing while
		/// already active, so repeated Updates just move and turn the widget.
		/// </summary>
		public void Update()
		{
			change = null;
			updateTime = (canvas.AppState.TimeCtrlr).TimeIndex;

			//Examine data, determine depth
			PointF center = PointF.Empty;
			float theta = 0f;
			bool isActive=false;
			// With no selection, or one without graphics, isActive stays false and the widget
			// hides.
			if (selection != null && selection.GraphicsCount != 0)
			{
				selection.GetInteractionInfo(updateTime, out center, out theta, out isActive);
			}
			if (!isActive) {
				Hide();
				return;
			}
			CheckRelative();

			//Apply new settings
			PMatrix mtr = new PMatrix();
			mtr.Offset = center;
			Matrix = mtr;
			HandleRotation = theta;
			Show();
		}

		/// <summary>
		/// Called from Update only after a non-null selection reported itself active. Writes the
		/// selection's depth index on the relative button; because Floating is false, the tracking
		/// node is made unpickable and any offset that tracking gave mainNode is reset to identity.
		/// </summary>
		private void CheckRelative()
		{
			rbText.Text = selection.DepthIndex.ToString();

			if (Floating)
			{
				trackingNode.Pickable = true;
			}
			else
			{
				trackingNode.Pickable = false;
				mainNode.Matrix = new PMatrix();
			}
		}
		
	private void menuHandler_ButtonClicked()
	{
		// Piccolo2D v 1.3 already moved the origin of the canvas to the top-left 
		// corner of the screen. Earlier version used the center of the window
		// we will use the point where the context menu was opened before for now.
		ContextMenu menu = CreateMenu();
		// With the three-button layout the menu opens at the menu button's spot (74, -25), with
		// the single button at (74, 0); OffsetX and OffsetY add the widget's translation. Each
		// opening is logged.
		if(!canvas.AppState.NewHandle)
			menu.Show(canvas, new Point(newMenuPos.X + (int)OffsetX, newMenuPos.Y + (int)OffsetY));
		else
			menu.Show(canvas, new Point(oldMenuPos.X + (int)OffsetX, oldMenuPos.Y + (int)OffsetY));
		canvas.AppState.Log.Add(KLEntryType.WidgetContextMenu);
	}

	private void nextHandler_ButtonClicked()
	{
		// A press that dragged has already changed the selection index, so its click does not step
		// again.
		if(!nextStartDragged)
			canvas.AppState.SelMgr.SelectNext();
	}

		/// <summary>
		/// Records where the press began and the selection index then, and clears the dragged flag;
		/// the flag is cleared only here, not on MouseUp.
		/// </summary>
		private void nextHandler_MouseDown(PInputEventArgs args)
		{
			nextStartPosition = args.Position;
			nextStartIdx = canvas.AppState.SelMgr.SelectionIndex;
			nextStartDragged = false;
		}

		private void nextHandler_MouseUp(PInputEventArgs args)
		{
			nextStartPosition = PointF.Empty;
			nextStartIdx = -1;
		}

		/// <summary>
		/// Each 40 units of horizontal travel from the press moves the index one step, wrapping
		/// around the selection count. Example: start index 3 of 4, drag 95 right gives 2 steps,
		/// index 5, wrapped to 1; drag 50 left gives (int)(-1.25) = -1, index 2. Truncation toward
		/// zero means the first step either way needs a full 40 units.
		/// </summary>
		private void nextHandler_MouseDrag(PInputEventArgs args)
		{
			const float inc = 40f;
			float displacement = args.Position.X - nextStartPosition.X;
			int numIncs = (int) (displacement / inc);
			
			//update selection
			int index = nextStartIdx + numIncs;
			while (index < 0)
			{
				index += canvas.AppState.SelMgr.SelectionCount;
			}
			while (index >= canvas.AppState.SelMgr.SelectionCount)
			{
				index -= canvas.AppState.SelMgr.SelectionCount;
			}
			canvas.AppState.SelMgr.SelectionIndex = index;

			
			//mark as moved
			if (numIncs != 0)
			{
				nextStartDragged = true;
			}
		}


	private void relativeHandler_ButtonClicked()
	{
		// As with the next button, a press that dragged has already moved the depth, so its click
		// does not step again.
		if(!depthStartDragged)
			canvas.AppState.SelMgr.NextDepth();
	}

		/// <summary>
		/// Records where the press began and the depth index then, and clears the dragged flag only
		/// here.
		/// </summary>
		private void relativeHandler_MouseDown(PInputEventArgs args)
		{
			depthStartPosition = args.Position;
			depthStartIdx = canvas.AppState.SelMgr.DepthIndex;
			depthStartDragged = false;
		}

		private void relativeHandler_MouseUp(PInputEventArgs args)
		{
			depthStartPosition = PointF.Empty;
			depthStartIdx = -1;
		}

		/// <summary>
		/// Same stepping as the next button, but vertical travel changes the depth index, wrapping
		/// around DepthCount; with y pointing down, dragging 40 down from depth 0 of three depths
		/// gives depth 1.
		/// </summary>
		private void relativeHandler_MouseDrag(PInputEventArgs args)
		{
			const float inc = 40f;
			float displacement = args.Position.Y - depthStartPosition.Y;
			int numIncs = (int) (displacement / inc);
			
			//update selection
			int index = depthStartIdx + numIncs;
			while (index < 0)
			{
				index += canvas.AppState.SelMgr.DepthCount;
			}
			while (index >= canvas.AppState.SelMgr.DepthCount)
			{
				index -= canvas.AppState.SelMgr.DepthCount;
			}
			canvas.AppState.SelMgr.DepthIndex = index;
			//mark as moved
			if (numIncs != 0)
			{
				depthStartDragged = true;
			}
		}

		/// <summary>
		/// Hands the subscriber the handler that is also attached to the centre dot.
		/// </summary>
		private void miMove_Click(object sender, System.EventArgs e)
		{
			if (ActivateSingleDragHandler != null)
			{
				ActivateSingleDragHandler(mvcenterHandler);
			}
		}

		/// <summary>
		/// Hands the subscriber rotHandleHandler, the only drag handler not attached to any region.
		/// </summary>
		private void miRotate_Click(object sender, System.EventArgs e)
		{
			if (ActivateSingleDragHandler != null)
			{
				ActivateSingleDragHandler(rotHandleHandler);
			}
		}

		/// <summary>
		/// Repeats MoveDown on the selected graphics until the canvas reports no further move; the
		/// Back item does the same with MoveUp, while Forward and Backward make a single move each.
		/// </summary>
		private void miFront_Click(object sender, System.EventArgs e)
		{
			ICollection tbm = canvas.AppState.SelMgr.SelectionObject.Graphics;
			while (canvas.MoveDown(tbm)) { }
		}

		private void miBack_Click(object sender, System.EventArgs e)
		{
			ICollection tbm = canvas.AppState.SelMgr.SelectionObject.Graphics;
			while (canvas.MoveUp(tbm)) { }
		}

		private void miForward_Click(object sender, System.EventArgs e)
		{
			canvas.MoveDown(canvas.AppState.SelMgr.SelectionObject.Graphics);
		}

		private void miBackward_Click(object sender, System.EventArgs e)
		{
			canvas.MoveUp(canvas.AppState.SelMgr.SelectionObject.Graphics);
		}

		private void miSelNext_Click(object sender, System.EventArgs e)
		{
			canvas.AppState.SelMgr.SelectNext();
		}

		/// <summary>
		/// For every selected graphic, collects the whole chain of changes active at the current
		/// time: the graphic's change, that change's change, and so on until null. The new
		/// selection keeps graphics and depth but has the motions type, so a later StartInteracting
		/// with it takes the motions path.
		/// </summary>
		private void miSelMotions_Click(object sender, System.EventArgs e)
		{
			int time = canvas.AppState.TimeCtrlr.TimeIndex;
			KObjectSet motions = new KObjectSet();
			foreach(KGraphic g in selection.Graphics)
			{
				for (KObject target = g.GetChange(time); target != null; target = target.GetChange(time)){
					motions.Add(target);
				}
			}
			
			KSelection newSel = new KSelection(selection.Model, KSelectionType.MOTIONS, selection.Graphics, motions, selection.DepthIndex);
			canvas.AppState.SelMgr.SelectionObject = newSel;

		}

		private void miInsertLevelAbove_Click(object sender, System.EventArgs e)
		{
			canvas.AppState.OpCtrlr.InsertLevelAboveAndPush(canvas.AppState.SelMgr.SelectionObject);
		}

		private void miRemoveLevel_Click(object sender, System.EventArgs e)
		{
			canvas.AppState.OpCtrlr.RemoveLevel(canvas.AppState.SelMgr.SelectionObject, true);
		}

		private void miCopyLevel_Click(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// The possibilities are built from the state before the last operation: it is reverted
		/// for the moment, and the revert is undone once they are built.
		/// </summary>
		private void miShowPossibilities_Click(object sender, System.EventArgs ev)
		{
			KAppState appState = canvas.AppState;
			KFixModel fix = appState.OpCtrlr.HeadFixModel;
			// Nothing to suggest while the head fix model is empty.
			if (fix.Mode == FixMode.Empty)
			{
				return;
			}
			int opId = fix.PreLastPlannedChangeOperationId;
			KSelection sel = appState.SelMgr.SelectionObject;
			ICollection graphics = sel.Graphics;
			// The current operation id is taken before reverting, and Discard with that id runs
			// only when Revert reported true.
			int revertId = appState.OpCtrlr.CurrentOperationId();
			bool reverted = appState.OpCtrlr.Revert(opId);
			KPossible[] possibilities = KSuggestions.GeneratePossibilities(appState, appState.Model.Freshen(graphics), fix.LastPlannedChanges, sel.DepthIndex, opId);
			if (reverted)
			{
				appState.OpCtrlr.Discard(revertId);
			}

			KSuggestionWindow kswin = new KSuggestionWindow(appState, possibilities);
			kswin.AcceptHandler = new KSuggestionWindow.Suggestion_AcceptHandler(AcceptPossibility);
			kswin.CloseHandler = new KSuggestionWindow.Suggestion_CloseHandler(CancelPossibilities);
			// Logs the fix mode and the number of possibilities before showing the window.
			appState.Log.Add(KLEntryType.OperationFixDialog, fix.Mode.ToString(), possibilities.Length.ToString());
			kswin.Show();
		}

		/// <summary>
		/// Logs the choice, reverts to the operation the possibility was built from, applies it and
		/// pushes the resulting operations.
		/// </summary>
		private void AcceptPossibility(KSuggestionWindow kswin, KCanvas kposCanvas, KPossible kpos)
		{
			KAppState appState = canvas.AppState;
			appState.Log.Add(KLEntryType.OperationFixChoose, kpos.Depth.ToString(), kpos.InsertLevel.ToString(), kpos.InsertAboveMetas.ToString());
			appState.OpCtrlr.Revert(kpos.OpId);
			kpos.Apply(appState, true);
			appState.OpCtrlr.PushOperations();

			// Closed without the close handler, so the choice is not logged as a cancel.
			kswin.CloseHandler = null;
			kswin.Close();
		}

		/// <summary>
		/// Runs when the suggestion window closes with its close handler set; it only logs the
		/// cancel.
		/// </summary>
		private void CancelPossibilities(KSuggestionWindow kswin)
		{
			canvas.AppState.Log.Add(KLEntryType.OperationFixCancel);
		}

		/// <summary>
		/// Same action as the possibilities dialog.
		/// </summary>
		private void miFixLastMotion_Click(object sender, System.EventArgs e)
		{
			miShowPossibilities_Click(sender, e);
		}

		private void miFixSelectedMotion_Click(object sender, System.EventArgs e)
		{
		}

		private void miUngroup_Click(object sender, System.EventArgs e)
		{
			System.Console.WriteLine("Ungroup Click");
		}


		/// <summary>
		/// Pulls mainNode along when the point passes trackingRect. The rectangle's two diagonals
		/// split the plane into four sides, and theta is the share of the point's coordinate lying
		/// past the edge on that side. Example with the rectangle at ±150: pt (200, 0) lies above
		/// the first diagonal and not the second, so theta = (200 - 150) / 200 = 0.25 and mainNode
		/// moves by (50, 0). Inside the rectangle theta is not positive, e.g. (100 - 150) / 100 =
		/// -0.5, and nothing moves.
		/// </summary>
		private void trackingHandler_MouseMoved(PointF pt)
		{
			float theta = 0f;

			bool above2 = AboveLine(pt.X, pt.Y, trackingRect.Left, trackingRect.Top, trackingRect.Right, trackingRect.Bottom);
			bool above1 = AboveLine(pt.X, pt.Y, trackingRect.Left, trackingRect.Bottom, trackingRect.Right, trackingRect.Top);
			if (above2)
			{
				theta = above1 ? (pt.Y - trackingRect.Top) / pt.Y : (pt.X - trackingRect.Right) / pt.X;
			}
			else
			{
				theta = above1 ? (pt.X - trackingRect.Left) / pt.X : (pt.Y - trackingRect.Bottom) / pt.Y;
			}

			if (theta > 0)
			{
				mainNode.TranslateBy(theta * pt.X, theta * pt.Y);
			}
		}

		/// <summary>
		/// True when the point lies at a smaller y than the line through (x1, y1) and (x2, y2) at
		/// that x, which is above it on screen.
		/// </summary>
		private bool AboveLine(float x, float y, float x1, float y1, float x2, float y2)
		{
			return ((((y2 - y1) / (x2 - x1)) * (x - x1)) - (y - y1)) > 0;
		}


		//interaction functions
		class IntrChange : KChange
		{
			private KSelectionWidget widget;

			
			/// <summary>
			/// Override for one hookup set during a stroke interaction: it spans only the start
			/// time, carries the set's centre and starting matrix, and lists the set's parents as
			/// its changes. Its modification matrix is built anew from the widget's interaction
			/// matrix on each call, so redraws follow the drag without rebuilding the overrides.
			/// </summary>
			public IntrChange(int _id, int _time, PointF _center, ICollection _changes, PMatrix _start, KSelectionWidget _widget) :
				base(_id, _time, _time, _center, null, new KInteractorData(PointF.Empty, 0), _start)
			{
				widget = _widget;
				Changes.AddRange(_changes);
			}

			public override PMatrix GetModMatrix(int time)
			{
				return new PMatrix(widget.InteractionMatrix);
			}
		}

		class IntrTarget : KPathTransform
		{
			private PMatrix metaMatrix;
			private KChange original;

			/// <summary>
			/// Override for one child of a hookup set from the start time onward (end
			/// int.MaxValue), with the set's IntrChange as its only change. _meta comes from the
			/// active-at-start map, or is null when the set has a match; an original that is not a
			/// KChange is kept as null.
			/// </summary>
			public IntrTarget(int _id, int _time, KChange _change, PMatrix _meta, KObject _original) :
				base(_id, _time, int.MaxValue, null, null)
			{
				Changes.Add(_change);
				metaMatrix = _meta;

				original = _original is KChange ? (KChange) _original : null;
			}

			/// <summary>
			/// Starts from a copy of the meta matrix, or identity, and multiplies in the original's
			/// level matrix at that time; the copy keeps metaMatrix itself unchanged across calls.
			/// </summary>
			public override PMatrix GetModMatrix(int time)
			{
				PMatrix m = (metaMatrix == null) ? new PMatrix() : (PMatrix) metaMatrix.Clone();
				if (original != null)
				{
					m.Multiply(original.GetLevelMatrix(time));
				}
				return m;
			}

			/// <summary>
			/// Combines the change matrix at that time, then the original's starting matrix when it
			/// has one, then a translation to the original's centre.
			/// </summary>
			public override PMatrix GetPathViewMatrix(int time, Hashtable overrides)
			{
				PMatrix m = GetChangeMatrix(time, overrides);
				PMatrix s = original.StartingMatrix;
				if (s != null)
				{
					m.Multiply(s);
				}
				PMatrix move = new PMatrix(new Matrix(1f, 0f, 0f, 1f, original.Center.X, original.Center.Y));
				m.Multiply(move);
				return m;
			}
		}

		class IntrMoveChange : KPathTransform
		{
			private KStartMatrixModInfo mod;
			private KSelectionWidget widget;
			
			/// <summary>
			/// Override for one change during a motion interaction: same times, changes, interactor
			/// data and centre as the wrapped change, but its starting matrix is recomputed from
			/// the widget's current interaction matrix on every read.
			/// </summary>
			public IntrMoveChange(int _id, KStartMatrixModInfo _mod, KSelectionWidget _widget) : base(
				_id, _mod.Change.StartTime, _mod.Change.EndTime, null, null)
			{
				mod = _mod;
				widget = _widget;
				Changes.AddRange(mod.Change.Changes);
				InteractorData = mod.Change.InteractorData;
				Center = mod.Change.Center;
			}

			public override PMatrix StartingMatrix {
				get
				{
					PMatrix interactionMatrix = new PMatrix(widget.InteractionMatrix);
					return mod.ComputeStartingMatrix(interactionMatrix);
				}
				set { base.StartingMatrix = value; }
			}

			/// <summary>
			/// The motion itself comes unchanged from the wrapped change; only the starting matrix
			/// follows the drag.
			/// </summary>
			public override PMatrix GetModMatrix(int time)
			{
				return mod.Change.GetModMatrix(time);
			}

			public override PMatrix GetPathViewMatrix(int time, Hashtable overrides)
			{
				// Same composition as IntrTarget, but with the starting matrix recomputed for the
				// current step and the wrapped change's centre.
				PMatrix m = GetChangeMatrix(time, overrides);
				m.Multiply(StartingMatrix);
				PMatrix move = new PMatrix(new Matrix(1f, 0f, 0f, 1f, mod.Change.Center.X, mod.Change.Center.Y));
				m.Multiply(move);
				return m;
			}
		}

		class SelIdGenerator : KIdGenerator
		{
			private int nextId;

			public SelIdGenerator()
			{
				nextId = -1;
			}

			/// <summary>
			/// Returns -1, -2, -3 and so on; each interaction creates a new generator, which starts
			/// again at -1.
			/// </summary>
			public int GenerateUniqueID()
			{
				return nextId--;
			}
		}

		/// <summary>
		/// Records the widget's state at the start, installs an identity interaction matrix, builds
		/// the canvas overrides for strokes or motions by selection type, and then bumps the
		/// model's modification count.
		/// </summary>
		public void StartInteracting(int time, KSelection selection, Matrix worldToDeltaMatrix)
		{
			intrStartTime = time;

			intrStartWidgetMatrix = MatrixReference.Matrix;
			intrStartWidgetHandleRotation = HandleRotation;
			intrDeltaToWorldMatrix = worldToDeltaMatrix.Clone();
			intrDeltaToWorldMatrix.Invert();
			
			intrGhostAncestorMatrix = null;
			intrNewStartingMatrix = null;
			intrNewCenter = PointF.Empty;

			InteractionMatrix = new Matrix();

			// The sign of the cross product of the mapped unit vectors is the determinant's sign;
			// a negative value means the mapping mirrors, so a turn in delta space shows as the
			// opposite turn in the world. Example: a mapping that sends (0, 1) to (0, -1) and
			// keeps (1, 0) gives 1 * -1 - 0 * 0 = -1, so the sign flips.
			PMatrix m = new PMatrix(intrDeltaToWorldMatrix);
			PointF[] deltaBasis = new PointF[]{new PointF(1,0), new PointF(0,1)};
			m.TransformVectors(deltaBasis);
			float cross = deltaBasis[0].X * deltaBasis[1].Y - deltaBasis[1].X * deltaBasis[0].Y;
			intrFlipThetaSign = cross < 0;
			
			if (selection.Type == KSelectionType.STROKES)
			{
				StartStrokesInteracting(time, selection);
			}
			else
			{
				StartMotionsInteracting(time, selection);
			}

			canvas.AppState.Model.IncrementModCount();
		}

		/// <summary>
		/// Creates one IntrChange per hookup set and one IntrTarget per child, keyed by the child
		/// object, and gives the table to the canvas as its interaction overrides.
		/// </summary>
		private void StartStrokesInteracting(int time, KSelection selection)
		{
			SelIdGenerator id = new SelIdGenerator();
			Hashtable overrides = new Hashtable();
			IList hookups = selection.GetNewHookupSets(intrStartTime);
			Hashtable map = KUtilities.ActiveAtStartToTargetToMatrixMap(selection.GetNewActiveAtStart(intrStartTime));
			
			foreach (KHookupSet set in hookups)
			{
				IntrChange overrideChange = new IntrChange(
					id.GenerateUniqueID(),
					intrStartTime,
					set.Center,
					set.ParentsObject,
					set.StartingMatrix,
					this);
				
				foreach (KObject target in set.ChildrenObject)
				{
					IntrTarget targetOverride = new IntrTarget(
						id.GenerateUniqueID(),
						intrStartTime,
						overrideChange,
						(set.Match == null) ? (PMatrix) map[target] : null,
						target);

					overrides[target] = targetOverride;
				}
			}

			canvas.InteractionOverridesObject = overrides;
			
			// The first hookup set is taken as the active one, so the list must not be empty.
			KHookupSet active = (KHookupSet) hookups[0];
			// At depths above zero a ghost copy of the strokes is drawn under the canvas ghost
			// node, placed by the ancestor matrix combined with the new starting matrix; a null
			// ancestor counts as identity.
			if (selection.DepthIndex > 0)
			{
				//may be null if un-hooking root
				KChange ancestor = active.Ancestor;
				intrGhostAncestorMatrix = (ancestor == null)
					? new PMatrix()
					: ancestor.GetMatrix(time);
				intrNewStartingMatrix = active.StartingMatrix;
				intrNewCenter = active.Center;

				PMatrix ghostCanvasMatrix = (PMatrix) intrGhostAncestorMatrix.Clone();
				ghostCanvasMatrix.Multiply(intrNewStartingMatrix);
				canvas.GhostNode.Matrix = ghostCanvasMatrix;

				PMatrix backMatrix = (PMatrix) ghostCanvasMatrix.Clone();
				backMatrix.Invert();
				
				// Each ghost stroke combines the inverse of the ghost node's matrix with the
				// stroke's own matrix at that time, so under the ghost node it first appears where
				// the stroke is; later steps change only the ghost node's matrix.
				foreach (KGraphic graphic in selection.Graphics)
				{
					KStroke stroke = (KStroke) graphic;
					KTimedPStroke ghostPath = new KTimedPStroke(stroke.Data, canvas);
					PMatrix worldOffset = (PMatrix) backMatrix.Clone();
					worldOffset.Multiply(stroke.GetMatrix(time));
					ghostPath.Matrix = worldOffset;
					ghostPath.JustDisappeared = true;	//hack to prevent rendering active at later times
					canvas.GhostNode.AddChild(ghostPath);
				}
			}
		}

		/// <summary>
		/// Creates one IntrMoveChange per modifiable change, computed about the widget centre and
		/// keyed by the change it overrides.
		/// </summary>
		private void StartMotionsInteracting(int time, KSelection selection)
		{
			SelIdGenerator id = new SelIdGenerator();
			Hashtable overrides = new Hashtable();
			PointF center = Center;

			KStartMatrixModInfo[] mods = selection.ComputeStartMatrixModInfo(time, center, null);
			for (int i = 0; i < mods.Length; i++)
			{
				KChange tbm = mods[i].Change;
				IntrMoveChange intrChange = new IntrMoveChange(id.GenerateUniqueID(), mods[i], this);
				overrides[tbm] = intrChange;
			}

			canvas.InteractionOverridesObject = overrides;
		}

		/// <summary>
		/// One step of an interaction. Stores the new interaction matrix, maps delta as a vector,
		/// without translation, into world space and appends it to the start matrix, so the widget
		/// sits at start plus total delta. The angle is added to the start rotation, or subtracted
		/// with a mirrored mapping. Reads intrDeltaToWorldMatrix and intrStartWidgetMatrix, so
		/// StartInteracting must come first.
		/// </summary>
		public void ContinueInteracting(Matrix _interactionMatrix, PointF delta, float theta)
		{
			InteractionMatrix = _interactionMatrix;
			PointF[] pt = new PointF[]{delta};
			intrDeltaToWorldMatrix.TransformVectors(pt);
			Matrix m = intrStartWidgetMatrix.Clone();
			m.Translate(pt[0].X, pt[0].Y, MatrixOrder.Append);
			Matrix = new PMatrix(m);
			if (intrFlipThetaSign)
			{
				HandleRotation = intrStartWidgetHandleRotation - theta;
			}
			else
			{
				HandleRotation = intrStartWidgetHandleRotation + theta;
			}
			if (intrGhostAncestorMatrix != null)
			{
				// With Append each factor applies after the previous one: move the centre to the
				// origin, apply the interaction, move back, then the new starting matrix and the
				// ancestor matrix. So the drag turns or scales the ghost about intrNewCenter; a
				// Matrix.Rotate of 90 about (10, 0) sends (20, 0) to (10, 10) before the last two
				// factors.
				Matrix ghost = new Matrix(1f, 0f, 0f, 1f, -intrNewCenter.X, -intrNewCenter.Y);
				ghost.Multiply(_interactionMatrix, MatrixOrder.Append);
				ghost.Translate(intrNewCenter.X, intrNewCenter.Y, MatrixOrder.Append);
				ghost.Multiply(intrNewStartingMatrix.MatrixReference, MatrixOrder.Append);
				ghost.Multiply(intrGhostAncestorMatrix.MatrixReference, MatrixOrder.Append);
				canvas.GhostNode.Matrix = new PMatrix(ghost);
			}

			// Refreshes the canvas scene graph once this step's interaction matrix, widget matrix
			// and ghost are all set.
			canvas.UpdateSceneGraph();
		}

		/// <summary>
		/// Removes the ghosts and overrides and returns every intr field to its idle value, -1 for
		/// the start time. The widget's matrix and handle rotation stay where the last step put
		/// them.
		/// </summary>
		public void StopInteracting()
		{
			canvas.GhostNode.RemoveAllChildren();
			InteractionMatrix = null;
			canvas.InteractionOverridesObject = null;

			intrStartTime = -1;
			intrStartWidgetMatrix = null;
			intrStartWidgetHandleRotation = 0;
			intrDeltaToWorldMatrix = null;
			intrGhostAncestorMatrix = null;
			intrNewStartingMatrix = null;
			intrNewCenter = PointF.Empty;
			intrFlipThetaSign = false;
		}

		/// <summary>
		/// Gives the same value as Center.
		/// </summary>
		private PointF GetTransformedCenter()
		{
			return Matrix.Offset;
		}
	}
}
