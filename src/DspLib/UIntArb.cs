/*
 * Holds an unsigned integer of any size as an array of 64-bit words, least significant word first.
 * It converts to and from hex text and supports AND, OR, XOR, adding or subtracting one ulong,
 * shifts, and finding the highest set bit. Each operator builds a new word array and passes it
 * through Trim, which drops zero high words but keeps at least one.
 */
using System;
using System.Linq;

namespace Agilent.ModularInstruments.Core.DspLib
{
	public class UIntArb
	{
		public ulong[] mArray;

		/// <summary>
		/// Word-by-word comparison gives numeric equality because trimmed arrays for the same value
		/// have the same length.
		/// </summary>
		public override bool Equals(object ua)
		{
			ulong[] uma,mma;

			uma = ((UIntArb)ua).mArray;
			mma = this.mArray;
			if(uma.Length!=mma.Length) return false;
			for(int i=0;i<uma.Length;i++) if(uma[i]!=mma[i]) return false;
			return true;
		}

		/// <summary>
		/// Two null references compare equal; if only one side is null the result is false without
		/// calling Equals.
		/// </summary>
		public static bool operator ==(UIntArb ua,UIntArb ub)
		{
			return ReferenceEquals(ua,ub) || (!ReferenceEquals(ua,null) && !ReferenceEquals(ub,null) && ua.Equals(ub));
		}


		/// <summary>
		/// Finds the highest set bit by binary search in the top word, with steps of 32, 16, 8, 4,
		/// 2 and 1, then adds 64 for each lower word. For a top word of 0x100 only the step of 8
		/// succeeds, giving 8; values one and zero both give 0.
		/// </summary>
		public int Degree()
		{
			int sh=0;
			int l=mArray.Length-1;
			ulong m=mArray[l];
			for(int s=32;s>0;s>>=1) if((m&~((1UL<<(s+sh))-1))!=0) sh+=s;
			return sh+64*l;
		}

		/// <summary>
		/// Uses only the lowest word, which equal values share, so it agrees with Equals.
		/// </summary>
		public override int GetHashCode()
		{
			return mArray[0].GetHashCode();
		}

		public static bool operator !=(UIntArb ua,UIntArb ub)
		{
			return !(ua==ub);
		}


		public static UIntArb operator ^(UIntArb ua,UIntArb ub)
		{
			ulong[] ma=ua.mArray;
			ulong[] mb=ub.mArray;

			int l=Math.Min(ma.Length,mb.Length);
			int i=0;
			ulong[] mlong=new ulong[Math.Max(ma.Length,mb.Length)];
			for(;i<l;i++) mlong[i]=ma[i]^mb[i];
			// Words past the shorter operand are copied unchanged, as for XOR with zero.
			for(;i<ma.Length;i++) mlong[i]=ma[i];
			for(;i<mb.Length;i++) mlong[i]=mb[i];
			return new UIntArb(mlong).Trim();
		}

		private UIntArb Trim()
		{
			int l;
			ulong[] m;

			m=mArray;
			l=m.Length;
			for(;l>1;l--)
			{
				if(m[l-1]!=0)break;
			}
			Array.Resize(ref mArray,l);
			return this;
		}

		public static UIntArb operator &(UIntArb ua,UIntArb ub)
		{
			ulong[] ma=ua.mArray;
			ulong[] mb=ub.mArray;

			int l=Math.Min(ma.Length,mb.Length);
			int i=0;
			ulong[] mlong=new ulong[l];
			for(;i<l;i++) mlong[i]=ma[i]&mb[i];
			return new UIntArb(mlong).Trim();
		}

		public static UIntArb operator |(UIntArb ua,UIntArb ub)
		{
			ulong[] ma=ua.mArray;
			ulong[] mb=ub.mArray;

			ulong[] mlong=new ulong[Math.Max(ma.Length,mb.Length)];
			int l=Math.Min(ma.Length,mb.Length);
			int i=0;
			for(;i<l;i++) mlong[i]=ma[i]|mb[i];
			for(;i<ma.Length;i++) mlong[i]=ma[i];
			for(;i<mb.Length;i++) mlong[i]=mb[i];
			return new UIntArb(mlong).Trim();
		}

		/// <summary>
		/// Borrows propagate upward: [0, 1] minus 1 wraps word 0 to all ones and borrows from word
		/// 1, which becomes 0 and is trimmed away.
		/// </summary>
		public static UIntArb operator -(UIntArb uarb,ulong subt)
		{
			ulong[] mu;
			ulong[] r;
			int i;
			bool b;

			mu=uarb.mArray;
			r=new ulong[mu.Length+1];
			for(i=0;i<mu.Length;i++)
			{
				b=subt>mu[i];
				r[i]=mu[i]-subt;
				subt=(ulong)(b ? 1 : 0);
			}
			r[i]-=subt;
			return new UIntArb(r).Trim();
		}

		/// <summary>
		/// A carry is detected when a word's sum wraps below the original, so [ulong.MaxValue] plus
		/// 1 gives [0, 1] using the extra top word.
		/// </summary>
		public static UIntArb operator +(UIntArb uarb,ulong add)
		{
			ulong[] mu;
			ulong[] r;
			int i;

			mu=uarb.mArray;
			r=new ulong[mu.Length+1];
			for(i=0;i<mu.Length;i++)
			{
				r[i]=mu[i]+add;
				add=(ulong)((mu[i]>r[i]) ? 1 : 0);
			}
			r[i]+=add;
			return new UIntArb(r).Trim();
		}

		public static UIntArb operator <<(UIntArb uarb,int shift)
		{
			ulong[] mu;
			ulong[] r;
			int i,b;

			mu=uarb.mArray;
			r=new ulong[mu.Length+shift/64+1];
			// Splits the shift into a whole-word offset b and a bit shift of 0 to 63.
			for(i=b=0;shift>63;shift-=64,b++);
			for(i=0;i<mu.Length;i++)
			{
				r[b]|=mu[i]<<shift;
				b++;
				// Guarded because C# masks a ulong shift count to six bits, so a shift by 64 would
				// return the word unchanged instead of zero.
				r[b]=(shift>0) ? (mu[i]>>(64-shift)) : 0;
			}
			return new UIntArb(r).Trim();
		}

		public static UIntArb operator >>(UIntArb uarb,int shift)
		{
			ulong[] mu;
			ulong[] r;
			int i,b;

			mu=uarb.mArray;
			r=new ulong[Math.Max(1,mu.Length-shift/64)];
			for(i=b=0;shift>=64;shift-=64,b++);
			// A shift by all the stored bits or more leaves zero.
			if(b>=mu.Length) return new UIntArb(0);

			for(r[0]=mu[b]>>shift,i=1;i<r.Length;i++)
			{
				// Fills the top of the previous result word with low bits of the next source word,
				// with the same guard for a zero bit shift.
				if(shift>0) r[i-1]|=mu[b+1]<<(64-shift);
				b++;
				r[i]=mu[b]>>shift;
			}
			return new UIntArb(r).Trim();
		}

		public static implicit operator UIntArb(string str)
		{
			return new UIntArb(str);
		}

		public static implicit operator UIntArb(int val)
		{
			return new UIntArb(val);
		}

		public UIntArb Clone()
		{
			// The copy gets its own array, so writing into either one leaves the other alone.
			return new UIntArb((ulong[])mArray.Clone());
		}

		public UIntArb()
		{
		}

		public UIntArb(int val)
		{
			mArray=new ulong[1];
			mArray[0]=(ulong)val;
		}

		public UIntArb(ulong[] m)
		{
			mArray=m;
			Trim();
		}

		// constructor takes a hexadecimal string representation of a number
		public UIntArb(string str)
		{
			string s=str.Trim().TrimStart('0').PadLeft(1,'0');
			int l=s.Length;
			int c=16;
			mArray=new ulong[(l+c-1)/c];
			for(int i=0;i<mArray.Length;i++)
			{
				// Chunks of 16 hex digits are taken from the right, so "1" followed by sixteen
				// zeros gives word 0 = 0 and word 1 = 1 from a one-digit chunk.
				int index=l-((i+1)*c);
				int length=c;
				if(index<0)
				{
					length+=index;
					index=0;
				}
				mArray[i]=Convert.ToUInt64(s.Substring(index,length),16);
			}
		}

		public override string ToString()
		{
			string s;
			int i;

			s="";
			// Each word becomes 16 hex digits, most significant first; leading zeros are then
			// removed, leaving "0" for zero.
			for(i=0;i<mArray.Length;i++) s=mArray[i].ToString("x16")+s;
			return s.TrimStart('0').PadLeft(1,'0');
		}
	}
}
