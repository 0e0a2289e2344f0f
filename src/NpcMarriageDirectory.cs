/*
 * Holds up to 32 NPC marriage profiles keyed by owner GUID strings, chooses which profile applies
 * to an NPC in a given home, and serializes them to bytes. Set is the only path that adds or
 * changes profiles, including inside Decode, so its checks also cover loaded data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
namespace MelveLin {
internal sealed class NpcMarriageProfile { internal string Owner,Name,Spouse;}
internal sealed class NpcMarriageDirectory {
 /// <summary>
 /// A new random GUID without dashes; Decode replaces it with the saved one.
 /// </summary>
 internal string World=Guid.NewGuid().ToString("N");
 internal int Revision;
 internal readonly List<NpcMarriageProfile> Profiles=new List<NpcMarriageProfile>();
 internal NpcMarriageProfile For(string owner){return Profiles.Find(p=>p.Owner==owner);}
 /// <summary>
 /// Drops control characters and angle or square brackets, keeps at most 48 characters, then trims,
 /// so "  a&lt;b&gt;c  " becomes "abc".
 /// </summary>
 internal static string CleanName(string value){var b=new StringBuilder();foreach(char c in value??""){if(char.IsControl(c)||c=='<'||c=='>'||c=='['||c==']'||b.Length>=48)continue;b.Append(c);}return b.ToString().Trim();}
 /// <summary>
 /// name must already be in cleaned form and non-empty.
 /// </summary>
 internal bool Set(string owner,string name,string spouse){Guid g;if(!Guid.TryParseExact(owner,"N",out g)||name!=CleanName(name)||name.Length==0||spouse==null||spouse.Length>32)throw new InvalidDataException("Invalid NPC marriage profile.");
  // Nothing changes and Revision stays the same when the values match.
  var profile=For(owner);if(profile!=null&&profile.Name==name&&profile.Spouse==spouse)return false;
  if(profile==null){if(Profiles.Count>=32)throw new InvalidDataException("NPC marriage directory is full.");profile=new NpcMarriageProfile{Owner=owner};Profiles.Add(profile);}
  profile.Name=name;profile.Spouse=spouse;Revision=checked(Revision+1);return true;}
 /// <summary>
 /// Returns null if the visitor is married to this NPC. Otherwise it prefers the home owner's
 /// profile, then a single match, and returns null if several match.
 /// </summary>
 internal NpcMarriageProfile Resolve(string npc,string visitor,string homeOwner){var own=For(visitor);if(own!=null&&own.Spouse==npc)return null;NpcMarriageProfile found=null;int count=0;
  foreach(var profile in Profiles)if(profile.Spouse==npc){if(profile.Owner==homeOwner)return profile;found=profile;count++;}
  return count==1?found:null;}
 internal byte[] Encode(){using(var m=new MemoryStream()){using(var w=new BinaryWriter(m,Encoding.UTF8)){w.Write((byte)1);w.Write(World);w.Write(Revision);w.Write(Profiles.Count);foreach(var p in Profiles){w.Write(p.Owner);w.Write(p.Name);w.Write(p.Spouse);}}return m.ToArray();}}
 /// <summary>
 /// Null bytes give an empty directory with a new random World.
 /// </summary>
 internal static NpcMarriageDirectory Decode(byte[] bytes){var d=new NpcMarriageDirectory();if(bytes==null)return d;if(bytes.Length>7800)throw new InvalidDataException("NPC marriage directory too large.");
  using(var m=new MemoryStream(bytes))using(var r=new BinaryReader(m,Encoding.UTF8)){if(r.ReadByte()!=1)throw new InvalidDataException("Unknown marriage directory.");d.World=r.ReadString();Guid onlyWorld;if(!Guid.TryParseExact(d.World,"N",out onlyWorld))throw new InvalidDataException("Invalid directory world.");
   int rev=r.ReadInt32(),count=r.ReadInt32();if(rev<0||count<0||count>32)throw new InvalidDataException("Invalid directory size.");
   // Set bumps Revision for each entry, so the saved value is restored after the loop.
   for(int i=0;i<count;i++){var owner=r.ReadString();var name=r.ReadString();var spouse=r.ReadString();if(d.For(owner)!=null)throw new InvalidDataException("Duplicate marriage owner.");d.Set(owner,name,spouse);}
   d.Revision=rev;if(m.Position!=m.Length)throw new InvalidDataException("Unexpected directory data.");return d;}}
}
}
