/*
 * Encodes SWF field types for writing with a BinaryWriter. Byte-aligned integers, 8.8 fixed point
 * and RGB colours are small structs that write themselves directly, while RECT and MATRIX gather
 * bit-packed values (SWF_SB, SWF_UB, SWF_FB) into an SWFBitValueChain that packs them most
 * significant bit first into whole bytes. Every record reports its size through Bytes, which must
 * match what Write emits so that sizes can be added up before anything is written.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;


namespace ALDEREN.KSketch.Export {
	/// <summary>
	/// An SWFRecord is one of the fields in SWF structures like RECORDHEADER or RECT.
	/// </summary>
	public interface SWFRecord
	{
		/// <summary>
		/// Number of bytes Write emits.
		/// </summary>
		int Bytes { get;}
		void Write(System.IO.BinaryWriter writer);
	}

  public struct SWF_SI8 : SWFRecord
  {
    public sbyte Value;
    public SWF_SI8(sbyte val) {
      Value = val;
    }
    public int Bytes {
      get {return 1;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_SI8 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_SI16 : SWFRecord
  {
    public short Value;
    public SWF_SI16(short val) {
      Value = val;
    }
    public int Bytes {
      get {return 2;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      // BinaryWriter writes multi-byte integers little-endian.
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_SI16 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_SI32 : SWFRecord
  {
    public int Value;
    public SWF_SI32(int val) {
      Value = val;
    }
    public int Bytes {
      get {return 4;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_SI32 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_UI8 : SWFRecord
  {
    public byte Value;
    public SWF_UI8(byte val) {
      Value = val;
    }
    public int Bytes {
      get {return 1;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_UI8 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_UI16 : SWFRecord
  {
    public ushort Value;
    public SWF_UI16(ushort val) {
      Value = val;
    }
    public int Bytes {
      get {return 2;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_UI16 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_UI32 : SWFRecord 
  {
    public uint Value;
    public SWF_UI32(uint val) {
      Value = val;
    }
    public int Bytes {
      get {return 4;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(Value);
    }
    public override String ToString() {
      return string.Format("SWF_UI32 {0} [{1} bytes]", Value, Bytes);
    }
  }
  public struct SWF_FIXED8 : SWFRecord 
  {
    /// <summary>
    /// 8.8 signed fixed point held as round(value*256) in 16 bits: 1.5 becomes 384 and reads back
    /// as 1.5, with a step of 1/256.
    /// </summary>
    private short fixedValue;
    public SWF_FIXED8(float val) : this() {
      Value = val;
    }
    public int Bytes 
    {
      get {return 2;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      writer.Write(fixedValue);
    }
    public float Value 
    {
      get {return (float)fixedValue/(float)(1 << 8);}
      set {fixedValue = (short)Math.Round(value*256d);}
    }
    public override String ToString() 
    {
      return string.Format("SWF_FIXED8 {0} [{1} bytes]", Value, Bytes);
    }
  }
  /// <summary>
  /// Three bytes in red, green, blue order; the colour's alpha is not written.
  /// </summary>
  public struct SWF_RGB : SWFRecord
  {
    private SWF_UI8 red;
    private SWF_UI8 green;
    private SWF_UI8 blue;
    public SWF_RGB(Color color) {
      red = new SWF_UI8(color.R);
      green = new SWF_UI8(color.G);
      blue = new SWF_UI8(color.B);
    }
    public int Bytes {
      get {return 3;}
    }
    public void Write(System.IO.BinaryWriter stream) {
      this.red.Write(stream);
      this.green.Write(stream);
      this.blue.Write(stream);
    }

    public override string ToString() {
      return string.Format("SWF_RGB ({0},{1},{2})  (0x{0:X},0x{1:X},0x{2:X})", red.Value, green.Value, blue.Value);
    }
  }

	/// <summary>
	/// Writes the given SWF_RECT (SWF structure RECT)- an array of signed numbers (not necessarily byte-aligned)
	/// </summary>
  public struct SWF_RECT : SWFRecord
  {
    private SWFBitValueChain bitChain;
    /// <summary>
    /// Takes the rectangle in pixels and stores it in twips (20 per pixel); the four values share
    /// the widest bit count.
    /// </summary>
    public SWF_RECT(RectangleF rect) {
      // Order is Left, Right, Top, Bottom, matching XMin, XMax, YMin, YMax below; 2.5 px becomes
      // 50 twips.
      SWF_SB[] values = new SWF_SB[] {
        new SWF_SB((int)Math.Round(rect.Left*20)), new SWF_SB((int)Math.Round(rect.Right*20)),
        new SWF_SB((int)Math.Round(rect.Top*20)), new SWF_SB((int)Math.Round(rect.Bottom*20))};
      int nBits = 0;
      foreach(SWF_SB value in values) {
        nBits = Math.Max(nBits, value.BitsNeeded);
      }
      // A 5-bit count field leads, then four values each padded to nBits; with nBits 4 that is
      // 5+16 = 21 bits, rounded up to 3 bytes.
      bitChain = new SWFBitValueChain(5);
      bitChain.Add(new SWF_UB((uint)nBits, 5));
      foreach(SWF_SB value in values) {
        // SWF_SB is a class, so setting Bits here changes the very object that goes into the
        // chain.
        value.Bits = nBits;
        bitChain.Add(value);
      }
    }
    public SWF_UB NBits {
      get {return (SWF_UB) bitChain[0];}
    } 
    public SWF_SB XMin {
      get {return (SWF_SB) bitChain[1];}
    }
    public SWF_SB XMax {
      get {return (SWF_SB) bitChain[2];}
    }
    public SWF_SB YMin {
      get {return (SWF_SB) bitChain[3];}
    }
    public SWF_SB YMax {
      get {return (SWF_SB) bitChain[4];}
    }
    public int Bytes {
      get {return bitChain.Bytes;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      this.bitChain.Write(writer);
    }
    public override string ToString() {
      return string.Format("SWF_RECT ({0},{1},{2},{3}) (0x{0:X},0x{1:X},0x{2:X},0x{3:X}) [{4} bytes]",
          this.XMin.Value, this.XMax.Value, this.YMin.Value, this.YMax.Value, this.Bytes);
    }
  }
  /// <summary>
  /// Holds bit values back to back with no padding between them; only the end is padded to a whole
  /// byte. Being a struct around a list reference, copies share one list once it exists.
  /// </summary>
  public struct SWFBitValueChain : SWFRecord {
    private System.Collections.ArrayList bitValues;
    public SWFBitValueChain(int initCapacity) {
      if(0 == initCapacity) {
        this.bitValues = null;
      } else {
        this.bitValues = new System.Collections.ArrayList(initCapacity);
      }
    }
    /// <summary>
    /// Sums every value's Bits and rounds up to bytes, so 21 bits give 3.
    /// </summary>
    public int Bytes {
      get {
        if(null == this.bitValues) {
          return 0;
        }
        int size = 0;
        for(int i = 0; i < this.bitValues.Count; ++i) {
          size += ((SWFBitValue) this.bitValues[i]).Bits;
        }
        return (int)Math.Ceiling(size/(double)8);
      }
    }
    public void Write(System.IO.BinaryWriter writer) {
      if(null == this.bitValues) {return;}

      int n = this.Bytes;
      int startBit = 0;
      // A fresh buffer starts all zero, so the unused low bits of the last byte are written as 0.
      byte[] buffer = new byte[n];
      foreach(SWFBitValue bitValue in this.bitValues) {
        bitValue.CopyTo(buffer, startBit);
        startBit += bitValue.Bits;
      }
      writer.Write(buffer);
    }

    public int Count {
      get {return null == this.bitValues? 0: this.bitValues.Count;}
    }
    public SWFBitValue this[int index] {
      get { return (SWFBitValue) this.bitValues[index];}
    }
    /// <summary>
    /// Creates the list on first use, so a chain built with capacity 0 or cleared can still be
    /// filled.
    /// </summary>
    public void Add(SWFBitValue val) {
      if(null == this.bitValues) {
        this.bitValues = new System.Collections.ArrayList(1);
      }
      this.bitValues.Add(val);
    }
    public void Clear() {
      if(null != this.bitValues) {
        this.bitValues.Clear();
      }
      this.bitValues = null;
    }
    public override string ToString() {
      string rst = string.Empty;
      for(int i = 0; i < Count; ++i) {
        rst += string.Format("\n                    Field {0}: {1}", i, this[i]);
      }
      return rst;
    }
  }

  /// <summary>
  /// A value with an explicit bit width: Bits starts at BitsNeeded but may be widened so several
  /// fields share one width.
  /// </summary>
  public abstract class SWFBitValue {

    private int val;
    private int bits;
    public int Bits {
      get {return this.bits;}
      set {this.bits = value;}
    }
    /// <summary>
    /// Setting the value recomputes Bits, discarding any width chosen earlier, so Bits must be set
    /// after the value.
    /// </summary>
    protected int InternalValue {
      get {return this.val;}
      set {
        this.val = value;
        this.bits = this.BitsNeeded;
      }
    }
    public abstract int BitsNeeded {get;}

    /// <summary>
    /// Writes the low Bits bits of the value into buffer from bit startBit, counting from the top
    /// bit of byte 0, and keeps the other bits of each touched byte. Each pass fills what fits in
    /// the current byte: 22 (10110) in 5 bits at bit 6 puts 10 into the low two bits of byte 0 and
    /// 110 into the top three of byte 1.
    /// </summary>
    public void CopyTo(byte[] buffer, int startBit) {
      for(int remainingBits = this.Bits; remainingBits > 0;) {
        int bitLead = (remainingBits%8 == 0? 0: 8-remainingBits%8);

        int localBitOffset = startBit%8;
        int localBits = Math.Min(8-localBitOffset, Math.Min(remainingBits, 8));
        int localByteOffset = startBit/8;

        int posMask = 0xFF>>(8-localBits);
        posMask <<= 8-localBits-localBitOffset;
        // negMask keeps the bits of this byte that belong to other fields.
        int negMask = ~posMask;

        byte localPostmask = (byte) (negMask & buffer[localByteOffset]);
        int localAb = 0;
        // leg is how far the value must shift right so this pass's bits line up under posMask; a
        // negative leg shifts left instead.
        int lug = 8*((remainingBits-1)/8);
        int leg = localBitOffset + lug - bitLead;
        if(leg >= 0) {
          localAb = (posMask & (val >> leg));
        } else {
          localAb = (posMask & (val << -leg));
        }
        buffer[localByteOffset] = (byte) (localPostmask | localAb);

        remainingBits -= localBits;
        startBit      += localBits;
      }
    }
  }
	/// <summary>
  /// Corresponds to SWF type SB on SWF 3.5 Spec p 74 (SWF Structures)
  /// Signed bit value
  /// </summary>
  public class SWF_SB : SWFBitValue {
    public SWF_SB(int val) {
      this.InternalValue = val;
    }
    public SWF_SB(int val, int bits) : this(val)  {
      this.Bits = bits;
    }
    public int Value {
      get {return this.InternalValue;}
      set {this.InternalValue = value;}
    }
    /// <summary>
    /// Width including the sign bit: 0 needs none and -1 one; otherwise 2 plus the rounded base-2
    /// log of the magnitude (minus one for negatives), so 5 and -5 both give 4 bits (0101 and
    /// 1011).
    /// </summary>
    public override int BitsNeeded {
      get {
        if(this.Value == 0) { //special case for 0
          return 0;
        } else if(this.Value == -1) { //special case for -1
          return 1;
        } else if (this.Value > 0) { // most positive needed bits
          return 2 + (int)Math.Round(Math.Log(this.Value, 2));
        } else {
          return 2 + (int)Math.Round(Math.Log(-this.Value-1, 2));
        }
      }
    }
    public override String ToString() {
      return string.Format("SWF_SB {0} (0x{0:X}) [{1} bits]", Value, Bits);
    }
  }
  /// <summary>
  /// Corresponds to SWF  type UB on SWF 3.5 Spec p 76 (SWF Structures).
  /// Unsigned bit value.
  /// </summary>
  public class SWF_UB : SWFBitValue {
    public SWF_UB(uint val) {
      this.Value = val;
    }
    public SWF_UB(uint val, int bits) : this(val) {
      this.Bits = bits;
    }
    public uint Value {
      get {return (uint)this.InternalValue;}
      set {this.InternalValue = (int)value;}
    }
    /// <summary>
    /// 0 needs no bits and 1 needs one; 5 gives 1 + round(log2 5) = 3 bits.
    /// </summary>
    public override int BitsNeeded {
      get {
        if(this.Value == 0) {
          return 0;
        } if(this.Value == 1) {
          return 1;
        } else {
          return 1 + (int)Math.Round(Math.Log(this.Value, 2));
        }
      }
    }
    public override String ToString() {
      return string.Format("SWF_UB {0} (0x{0:X}) [{1} bits]", Value, this.Bits);
    }
  }
  /// <summary>
  /// Mentioned in the SWF specification, reference pages seriously lacking here.
  /// Corresponds to SWF_FB.
  /// Fixed point bit value.
  /// </summary>
  public class SWF_FB : SWFBitValue {
    public SWF_FB(float val) {
      this.Value = val;
    }
    public SWF_FB(float val, int bits) : this(val) {
      this.Bits = bits;
    }
    /// <summary>
    /// 16.16 fixed point: 1.0 is stored as 65536 and 0.5 as 32768, and results beyond the int range
    /// are clamped to its ends.
    /// </summary>
    public float Value {
      get {return (float)(1.0*this.InternalValue/Math.Pow(2, 16));}
      set {
        double raw = Math.Round(value*Math.Pow(2, 16));
        if(int.MaxValue < raw) {
          this.InternalValue = int.MaxValue;
        } else if(raw < int.MinValue) {
          this.InternalValue = int.MinValue;
        } else {
          this.InternalValue = (int) raw;
        }
      }
    }
    /// <summary>
    /// Same width rule as SWF_SB applied to the raw fixed-point integer: 0.5 (32768) gives 2 + 15 =
    /// 17 bits.
    /// </summary>
    public override int BitsNeeded {
      get {
        if(this.InternalValue == 0) { //special case for 0
          return 0;
        } else if(this.InternalValue == -1) { //special case for -1
          return 1;
        } else if (this.InternalValue > 0) { // most positive needed bits
          return 2 + (int)Math.Round(Math.Log(this.InternalValue, 2));
        } else {
          return 2 + (int)Math.Round(Math.Log(-this.InternalValue-1, 2));
        }
      }
      
    }
    public override String ToString() {
      return string.Format("SWF_FB {0} (0x{0:X}) [{1} bits]", this.Value, this.Bits);
    }
  }

  /// <summary>
  /// Corresponds to SWF type MATRIX, check out SWF 8 spec, pg 77 (PDF pg 83 SWF Structures)
  /// </summary>
  public partial struct SWF_MATRIX : SWFRecord
  {
    private SWFBitValueChain bitChain;
    public SWF_MATRIX(Matrix m) : this(m, false, false) {
    }
    /// <summary>
    /// The translation is taken in pixels and stored in twips. Scale and rotate/skew are written
    /// when they differ from the identity, or always when alwaysScale or alwaysRotate is set.
    /// </summary>
    public SWF_MATRIX(Matrix m, bool alwaysScale, bool alwaysRotate) {
      // Elements is M11, M12, M21, M22, OffsetX, OffsetY, so e[0] and e[3] are the scale pair.
      float[] e = m.Elements;
      bitChain = new SWFBitValueChain(9);
      bool hasScale = alwaysScale || e[0] != 1 || e[3] != 1;
      bitChain.Add(new SWF_UB(hasScale ? 1u : 0u, 1));
      if(hasScale) {
        AddPair(new SWF_FB(e[0]), new SWF_FB(e[3]));
      }
      // RotateSkew0 is M12 and RotateSkew1 is M21, as SWF and .NET both multiply row vectors.
      bool hasRotate = alwaysRotate || e[1] != 0 || e[2] != 0;
      bitChain.Add(new SWF_UB(hasRotate ? 1u : 0u, 1));
      if(hasRotate) {
        AddPair(new SWF_FB(e[1]), new SWF_FB(e[2]));
      }
      // Translation moves from pixels to twips, 1.5 px becoming 30; an identity matrix with no
      // offset packs into 1+1+5 bits, a single byte.
      AddPair(new SWF_SB((int)Math.Round(e[4]*20)), new SWF_SB((int)Math.Round(e[5]*20)));
    }
    /// <summary>
    /// Adds a 5-bit count and then both values at that count, the wider of the two.
    /// </summary>
    private void AddPair(SWFBitValue a, SWFBitValue b) {
      int nBits = Math.Max(a.BitsNeeded, b.BitsNeeded);
      a.Bits = nBits;
      b.Bits = nBits;
      bitChain.Add(new SWF_UB((uint)nBits, 5));
      bitChain.Add(a);
      bitChain.Add(b);
    }
    public int Bytes {
      get {return this.bitChain.Bytes;}
    }
    public void Write(System.IO.BinaryWriter writer) {
      this.bitChain.Write(writer);
    }
    public override string ToString() {
      return string.Format("SWF_MATRIX [{0} bytes] : {1}", Bytes, bitChain);
    }
  }
}
