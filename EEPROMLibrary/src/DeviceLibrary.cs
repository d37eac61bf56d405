/*
 * Keeps an XML library of EEPROM chip descriptions, with chip elements grouped under manufacturer
 * elements, and reads it from and writes it to a file. Queries look manufacturers and chips up by
 * their id attribute. Chip details are kept as attribute strings such as "256 kbit" and converted
 * to bytes and numbers on request. Until Load succeeds or AddChip creates a document, every query
 * returns an empty or default result. Only Load and Save set the LastError outcome.
 */
using System;
using System.IO;
using System.Xml;

namespace EEPROMLibrary
{
	/// <summary>
	/// Attribute strings exactly as stored, for example size "32 kbyte" or maxspeed "400 kHz";
	/// fields are empty strings when the attribute is absent.
	/// </summary>
	public struct TextualDeviceDescription
	{
		public string size_total;
		public string size_page;
		public string size_address;
		public string byteordering;
		public string maxspeed;
		public string banks;
	}
	
	/// <summary>
	/// Sizes are in bytes, and -1 means the size string could not be read; littleendian is true
	/// only for the exact ordering "LSB, MSB".
	/// </summary>
	public struct NumericalDeviceDescription
	{
		public int size_total;
		public int size_page;
		public int size_address;
		public bool littleendian;
		public int maxspeed;
		public int banks;
	}
	
	public enum ErrorValues
	{
		None,
		FileNotFound,
		CannotLoadFile,
		CannotSaveFile
	}
	
	
	public class DeviceLibrary
	{
		/// <summary>
		/// Null until Load or AddChip creates a document; every other member reads or edits this
		/// one tree.
		/// </summary>
		private XmlDocument X;
		private ErrorValues LastError_value;
		
		/// <summary>
		/// Returns an empty string when the attribute is absent, or the node has no attributes at
		/// all (a comment), so a missing id never matches a non-empty search value.
		/// </summary>
		private string GetAttribute(XmlNode N, string attribute)
		{
			for(int a=0; N.Attributes!=null && a<N.Attributes.Count; a++)
			{
				if(N.Attributes[a].Name==attribute)
				{
					return N.Attributes[a].Value;
				}
			}
			return "";
		}
		
		public bool Load(string filename)
		{
			// A missing file leaves the current document untouched.
			if(!File.Exists(filename))
			{
				LastError_value=ErrorValues.FileNotFound;
				return false;
			}
			
			// The document is replaced before parsing, so if parsing fails the previously loaded
			// library is gone.
			X=new XmlDocument();
			// With no resolver, external resources such as DTDs or external entities referenced by
			// the file are not fetched.
			X.XmlResolver=null;
			try
			{
				X.Load(filename);
			}
			catch
			{
				LastError_value=ErrorValues.CannotLoadFile;
				return false;
			}
			
			LastError_value=ErrorValues.None;
			return true;
		}
		
		public string[] GetManufacturers()
		{
			if(X==null)
			{
				return new string[0];
			}
			
			// Searches the whole document, so manufacturer elements at any depth count, and one
			// without an id yields "".
			XmlNodeList L=X.GetElementsByTagName("manufacturer");
			string[] r=new string[L.Count];
			for(int a=0; a<L.Count; a++)
			{
				r[a]=GetAttribute(L[a], "id");
			}
			
			return r;
		}
		
		public string[] GetChips(string manufacturer)
		{
			if(X==null)
			{
				return new string[0];
			}
			
			XmlNodeList L=X.GetElementsByTagName("manufacturer");
			for(int a=0; a<L.Count; a++)
			{
				if(GetAttribute(L[a], "id")==manufacturer)
				{
					// Every child node counts, so a comment under a manufacturer appears as an
					// empty id.
					string[] d=new string[L[a].ChildNodes.Count];
					for(int b=0; b<L[a].ChildNodes.Count; b++)
					{
						d[b]=GetAttribute(L[a].ChildNodes[b], "id");
					}
					return d;
				}
			}
			return new string[0];
		}
		
		private NumericalDeviceDescription TextualToNumerical(TextualDeviceDescription T)
		{
			NumericalDeviceDescription n=new NumericalDeviceDescription();
			
			n.size_total=FormattedCountToBytes(T.size_total);
			n.size_page=FormattedCountToBytes(T.size_page);
			n.size_address=FormattedCountToBytes(T.size_address);
			// Banks must be a plain integer; an empty value (attribute absent) makes Parse throw.
			n.banks=Int32.Parse(T.banks);
			// Keeps only the number before the first space, e.g. "400 kHz" gives 400; a value
			// without a space makes Substring throw.
			n.maxspeed=Int32.Parse(T.maxspeed.Substring(0, T.maxspeed.IndexOf(" ")));
			n.littleendian=(T.byteordering=="LSB, MSB");
			return n;
		}
		
		private TextualDeviceDescription NumericalToTextual(NumericalDeviceDescription N)
		{
			TextualDeviceDescription T=new TextualDeviceDescription();
			
			T.banks=N.banks.ToString();
			if(N.littleendian)
			{
				T.byteordering="LSB, MSB";
			}
			else
			{
				T.byteordering="MSB, LSB";
			}
			T.maxspeed=N.maxspeed.ToString()+" khz";
			T.size_address=BytesToFormattedCount(N.size_address, "byte");
			T.size_page=BytesToFormattedCount(N.size_page, "byte");
			// Picks the largest unit the size reaches: 1048576 or more becomes mbyte, 131072 (one
			// megabit) or more mbit, 1024 or more kbyte, 128 or more kbit. For example, 262144
			// bytes gives "2 mbit".
			if(N.size_total>=1048576)
			{
				T.size_total=BytesToFormattedCount(N.size_total, "mbyte");
			}
			else
			if(N.size_total>=1024*128)
			{
				T.size_total=BytesToFormattedCount(N.size_total, "mbit");
			}
			else
			if(N.size_total>=1024)
			{
				T.size_total=BytesToFormattedCount(N.size_total, "kbyte");
			}
			else
			if(N.size_total>=128)
			{
				T.size_total=BytesToFormattedCount(N.size_total, "kbit");
			}
			else
			{
				T.size_total=BytesToFormattedCount(N.size_total, "byte");
			}
			
			return T;
		}
		
		private int FormattedCountToBytes(string s)
		{
			if(s.IndexOf(' ')==-1) //this condition normally means the algorithm isn`t going to work properly
			{
				return -1;
			}
			
			// "256 kbit" gives num 256 and format "kbit"; unit matching is case-sensitive, and any
			// other unit returns -1.
			int num=Int32.Parse(s.Substring(0, s.IndexOf(' ')));
			string format=s.Substring(s.IndexOf(' ')+1);
			if(format=="byte")
			{
				return num;
			}
			else
			if(format=="kbyte")
			{
				return (num*1024);
			}
			else
			if(format=="mbyte")
			{
				return (num*1024*1024);
			}
			else
			if(format=="kbit")
			{
				// A kilobit is 1024 bits, or 128 bytes, so "256 kbit" is 32768 bytes.
				return (num*128);
			}
			else
			if(format=="mbit")
			{
				return (num*128*1024);
			}
			
			return -1;
		}
		
		private string BytesToFormattedCount(int v, string unit)
		{
			// Integer division truncates, so 1500 bytes as kbyte gives "1 kbyte". A unit of "byte"
			// or any unknown unit leaves the value unchanged.
			if(unit=="kbyte")
			{
				v/=1024;
			}
			else
			if(unit=="mbyte")
			{
				v/=(1024*1024);
			}
			else
			if(unit=="bit")
			{
				v*=8;
			}
			else
			if(unit=="kbit")
			{
				v/=128;
			}
			else
			if(unit=="mbit")
			{
				v/=128;
				v/=1024;
			}
			
			return v.ToString()+" "+unit;
		}
		
		public TextualDeviceDescription GetChip_Textual(string manufacturer, string chip)
		{
			TextualDeviceDescription r=new TextualDeviceDescription();
			
			// These defaults are returned when no document is loaded or no chip matches.
			r.size_total="1 byte";
			r.banks="1";
			r.size_page="1 byte";
			r.size_address="1 byte";
			r.byteordering="MSB, LSB";
			r.maxspeed="100 kHz";
			
			if(X==null)
			{
				return r;
			}
			
			XmlNodeList L=X.GetElementsByTagName("manufacturer");
			for(int a=0; a<L.Count; a++)
			{
				// If this manufacturer lacks the chip, the search goes on to later manufacturers
				// with the same id.
				if(GetAttribute(L[a], "id")==manufacturer)
				{
					for(int b=0; b<L[a].ChildNodes.Count; b++)
					{
						if(GetAttribute(L[a].ChildNodes[b], "id")==chip)
						{
							// Attributes missing from the chip element come back as empty strings,
							// not as the defaults.
							r.size_total=GetAttribute(L[a].ChildNodes[b], "size");
							r.banks=GetAttribute(L[a].ChildNodes[b], "banks");
							r.size_page=GetAttribute(L[a].ChildNodes[b], "pagesize");
							r.size_address=GetAttribute(L[a].ChildNodes[b], "addresswidth");
							r.byteordering=GetAttribute(L[a].ChildNodes[b], "byteordering");
							r.maxspeed=GetAttribute(L[a].ChildNodes[b], "maximumspeed");
							return r;
						}
					}
				}
			}
			return r;
		}
		
		public NumericalDeviceDescription GetChip_Numerical(string manufacturer, string chip)
		{
			// A missing chip gives 1 byte sizes, 1 bank, 100 and big-endian; a found chip with
			// unreadable attributes can make the conversion throw.
			return TextualToNumerical(GetChip_Textual(manufacturer, chip));
		}
		
		public void RemoveChip(string manufacturer, string chip)
		{
			if(X==null)
			{
				return;
			}
			
			XmlNodeList L=X.GetElementsByTagName("manufacturer");
			for(int a=0; a<L.Count; a++)
			{
				if(GetAttribute(L[a], "id")==manufacturer)
				{
					for(int b=0; b<L[a].ChildNodes.Count; b++)
					{
						if(GetAttribute(L[a].ChildNodes[b], "id")==chip)
						{
							L[a].RemoveChild(L[a].ChildNodes[b]);
							// Any remaining child, including a comment, keeps the manufacturer in
							// place.
							if(L[a].ChildNodes.Count==0)
							{
								//remove this manufacturer too
								L[a].ParentNode.RemoveChild(L[a]);
							}
							
							// Returning right away keeps the loop from stepping over the node list
							// that was just changed.
							return;
						}
					}
				}
			}
		}
		
		public bool AddChip(string manufacturer, string name, TextualDeviceDescription D, bool overwrite)
		{
			if(X==null)
			{
				X=new XmlDocument();
			}
			
			// The element is built first, in the same attribute order each time, so the same node
			// serves the replace, append and new-manufacturer paths.
			XmlElement N_chip=X.CreateElement("chip");
			XmlAttribute A=X.CreateAttribute("id");
			A.Value=name;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("size");
			A.Value=D.size_total;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("banks");
			A.Value=D.banks;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("pagesize");
			A.Value=D.size_page;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("addresswidth");
			A.Value=D.size_address;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("byteordering");
			A.Value=D.byteordering;
			N_chip.Attributes.Append(A);
			A=X.CreateAttribute("maximumspeed");
			A.Value=D.maxspeed;
			N_chip.Attributes.Append(A);
			
			XmlNodeList L=X.GetElementsByTagName("manufacturer");
			for(int a=0; a<L.Count; a++)
			{
				if(GetAttribute(L[a], "id")==manufacturer)
				{
					//check if chip already exists
					for(int b=0; b<L[a].ChildNodes.Count; b++)
					{
						if(GetAttribute(L[a].ChildNodes[b], "id")==name)
						{
							if(overwrite)
							{
								L[a].ReplaceChild(N_chip, L[a].ChildNodes[b]);
								return true;
							}
							else
							{
								// The existing chip stays unchanged, and the false result tells
								// the caller nothing was added.
								return false;
							}
						}
					}
					L[a].AppendChild(N_chip);
					return true;
				}
			}
			
			//no manufacturer with that name has been found, we have to add it, too
			XmlElement N_manufacturer=X.CreateElement("manufacturer");
			XmlAttribute A2=X.CreateAttribute("id");
			A2.Value=manufacturer;
			N_manufacturer.Attributes.Append(A2);
			
			// Index 0 of an empty node list yields null, which leads to creating a DeviceLibrary
			// root.
			XmlNode N_library=X.GetElementsByTagName("DeviceLibrary")[0];
			if(N_library==null)
			{
				N_library=X.CreateElement("DeviceLibrary");
				XmlAttribute A3=X.CreateAttribute("format_version");
				A3.Value="1";
				N_library.Attributes.Append(A3);
				X.AppendChild(N_library);
			}
			
			N_library.AppendChild(N_manufacturer);
			N_manufacturer.AppendChild(N_chip);
			
			return true;
		}
		
		public bool Save(string filename)
		{
			try
			{
				// Any exception is caught, including the one thrown when no document exists, and
				// is reported as CannotSaveFile.
				X.Save(filename);
			}
			catch
			{
				LastError_value=ErrorValues.CannotSaveFile;
				return false;
			}
			
			LastError_value=ErrorValues.None;
			return true;
		}
		
		public void Merge(DeviceLibrary D, bool overwrite)
		{
			//move chips from D into this library
			string[] manufacturers=D.GetManufacturers();
			for(int a=0; a<manufacturers.Length; a++)
			{
				string[] chips=D.GetChips(manufacturers[a]);
				for(int b=0; b<chips.Length; b++)
				{
					// A comment under a manufacturer shows up as an empty id and is no chip.
					if(chips[b]=="")
					{
						// Skipping these keeps AddChip from creating chips with an empty id.
						continue;
					}
					// Copies the attribute strings verbatim, so attributes missing in D are
					// written here as empty values.
					TextualDeviceDescription chip=D.GetChip_Textual(manufacturers[a], chips[b]);
					// The result is ignored: with overwrite false, chips that already exist here
					// are kept as they are.
					this.AddChip(manufacturers[a], chips[b], chip, overwrite);
				}
			}
		}
		
		/// <summary>
		/// Reflects only the last Load or Save call, and is None before either runs.
		/// </summary>
		public ErrorValues LastError
		{
			get
			{
				return LastError_value;
			}
		}
	}
}
