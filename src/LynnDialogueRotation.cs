/*
 * Picks which of Lynn's morning, bedtime and visitor lines to show, and does not repeat a line
 * until every line eligible for the current day type has been used. It also saves that progress as
 * a compact string. LynnDialogueCatalog holds the three fixed arrays. LynnRotation tracks one
 * array's history as a bitmask and chooses an index from a caller token. LynnDialogueState bundles
 * one rotation per array for encoding. Callers call Pick, show the line, then call Commit; calling
 * Pick again with the same token before Commit returns the same index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
namespace MelveLin {
/// <summary>
/// An entry's array index is its identity in the saved bitmasks, so reordering, inserting or
/// removing entries changes which lines saved games count as used. The array lengths must match the
/// counts passed to LynnRotation.Read in LynnDialogueState.Decode.
/// </summary>
internal static class LynnDialogueCatalog {
 /// <summary>
 /// Sixteen morning lines, each with an Item and Amount. The first four set Key and Native; the
 /// rest offer two replies with matching answers.
 /// </summary>
 internal static readonly LynnLine[] Morning=new LynnLine[]{
  new LynnLine(){Text="I wanted to make you breakfast today. It's how my mom makes it... I hope I didn't do a bad job trying to recreate her recipe.",Key="Quest.AGiftForYou.Lynn.01",Native=1,Item=3011,Amount=1,Context=0},
  new LynnLine(){Text="I was forging iron bars and it made me think of us. Our love is strong, like iron, right?",Key="Quest.AGiftForYou.Lynn.02",Native=2,Item=1201,Amount=3,Context=1},
  new LynnLine(){Text="I visited Kitty's cows this morning so you could start your day off with some fresh milk.",Key="Quest.AGiftForYou.Lynn.03",Native=3,Item=3006,Amount=3,Context=3},
  new LynnLine(){Text="I smelted the perfect copper bars the other day... they made me think of you. Here, I wanted you to have them!",Key="Quest.AGiftForYou.Lynn.04",Native=4,Item=1200,Amount=10,Context=1},
  new LynnLine(){Text="These are from a batch I finished earlier. See how even the edges are? I kept checking them because I was so pleased. Here... I'd like you to have a couple.",ReplyA="You should be proud of them.",AnswerA="I am! Oh... that came out quickly. But I worked hard on them, and they turned out just how I wanted.",ReplyB="I'll put them to good use.",AnswerB="Will you show me what you make? I like knowing where my work ends up. Especially when it's with you.",Item=1200,Amount=2,Context=1},
  new LynnLine(){Text="Sometimes I think about all the things my mother can make, and I get impatient with myself. Then I look at something I've finished, like this. I'm getting there. I'd like you to keep it.",ReplyA="I can see how much you've learned.",AnswerA="You noticed? That means a lot. It's harder to see when you're the one making all the little mistakes.",ReplyB="What would you like to make next?",AnswerB="Something that makes me stop and think a little. And then, hopefully, something I can show you without pointing out every tiny flaw.",Item=1201,Amount=1,Context=1},
  new LynnLine(){Text="I made egg hash for us. I caught myself checking it the way I check metal at the forge... then remembered I could just taste it. It's good! Here, this one's yours.",ReplyA="The cook gets the first bite.",AnswerA="Oh, I already had that. And another, to be sure. Yours is still a proper breakfast, I promise!",ReplyB="Will you eat with me?",AnswerB="I'd like that. I was hoping breakfast wouldn't just be something we handed each other on the way out.",Item=3011,Amount=1,Context=0},
  new LynnLine(){Text="I made my favorite pickled veggie salad and saved you some. It's one of the things I make when I miss home. I'd like it to become something we enjoy here, too.",ReplyA="Tell me about eating it back home.",AnswerA="I always went back for a little more. I still do, actually. Saving your share first was a very wise decision.",ReplyB="Then let's make it one of our favorites.",AnswerB="Our favorites... I like that. Though you should taste it before making any promises!",Item=3039,Amount=1,Context=0},
  new LynnLine(){Text="I saved you a portion of the stew I made. When I'm homesick, familiar food helps. Sharing it with you helps even more. Take it for when you're hungry.",ReplyA="You can tell me when you miss them.",AnswerA="Thank you. I'm happy here, you know. Some days I just wish home weren't quite so far away.",ReplyB="We should make it together sometime.",AnswerB="Yes! I'll show you how I do it. And you can be in charge of reminding me to leave enough for tomorrow.",Item=3018,Amount=1,Context=0},
  new LynnLine(){Text="I put this aside for you. It's only bread, but I thought you might like something easy to take along. Try to stop and enjoy it when you get hungry.",ReplyA="Only if you take a break too.",AnswerA="That's fair. I can get caught up in what I'm doing... All right. We'll both try.",ReplyB="I'll save a little time for us.",AnswerB="Oh, that would be nice. You don't need to plan anything special. I just like having you near.",Item=3032,Amount=1,Context=0},
  new LynnLine(){Text="I set aside some milk for you. I was thinking about that train ride... I wanted so badly to make a good impression. Now I get to fuss over whether you've had breakfast.",ReplyA="You made a very good impression.",AnswerA="Did I? I remember being nervous. I'm glad that isn't all you remember.",ReplyB="I'm glad we ended up here.",AnswerB="Me too. There are still things I'm figuring out. But waking up with you feels wonderfully familiar now.",Item=3006,Amount=1,Context=0},
  new LynnLine(){Text="I saved some honey for you. Sweet things always make me think of my mother's baking. We could have a little with breakfast... if you don't need it for something else.",ReplyA="I'd like to try her baking someday.",AnswerA="I'd like that too. I'll try to leave you some when there's a chance. I haven't always been very good at that part.",ReplyB="Breakfast together sounds good.",AnswerB="Then let's do that. I've been talking about sweet things, and now I want something sweet myself.",Item=3008,Amount=1,Context=0},
  new LynnLine(){Text="I sorted through a few pieces of copper ore I'd set aside. These are for you. I thought you might enjoy starting something from the raw material, too.",ReplyA="What would you make with them?",AnswerA="I'd smelt them first, and see what I had to work with. I do enjoy that part... when it could still become all sorts of things.",ReplyB="I'll show you what I make.",AnswerB="Please do. Even if it's something simple. Useful things deserve a little admiration, too.",Item=1100,Amount=3,Context=1},
  new LynnLine(){Text="I got us a little treat. This one's yours. I was going to save it for a special occasion, but... having a nice morning together seems like a good enough reason.",ReplyA="To a nice morning, then.",AnswerA="To a nice morning. Oh, now it feels like a special occasion after all!",ReplyB="You don't need an excuse to spoil me.",AnswerB="I know. I just like coming up with one. It makes handing you a drink feel very thoughtful.",Item=3913,Amount=1,Context=0},
  new LynnLine(){Text="I set aside some coal for your smelting. It isn't a very pretty present, is it? But I like giving you something you can use. There... mind your hands.",ReplyA="You know what I like.",AnswerA="I'm learning. Though I hope this doesn't mean I should wrap up coal for every occasion!",ReplyB="You even thought about the messy part.",AnswerB="Well, I have some experience with that. It's hard to look very graceful when you've left a smudge on your own face.",Item=1106,Amount=3,Context=1},
  new LynnLine(){Text="Here, I saved you some bread. There's something I wanted to ask before we get busy... will you stay with me for a little while? We don't have to do anything.",ReplyA="Of course.",AnswerA="Good. I thought of a much longer way to ask, but that was all I really wanted.",ReplyB="A quiet morning together?",AnswerB="Yes. I love hearing about your adventures, but I like the quiet bits with you, too.",Item=3032,Amount=1,Context=0}
 };
 /// <summary>
 /// Fifteen bedtime lines with no items or replies. Under Eligible, Context 2 entries appear only
 /// on time-off days and Context 1 entries only on work days.
 /// </summary>
 internal static readonly LynnLine[] Bedtime=new LynnLine[]{
  new LynnLine(){Text="My arms are aching from the smithery today. Would you... rub them a bit for me?",Key="MarriageOvernight.Lynn.OL01",Native=1,Context=1},
  new LynnLine(){Text="Going to sleep used to be a little lonely by myself. I'm glad you're with me, XX.",Key="MarriageOvernight.Lynn.OL02",Native=2,Context=0},
  new LynnLine(){Text="I don't know which is better... falling asleep next to you, or waking up next to you. Lucky me that I get to do both!",Key="MarriageOvernight.Lynn.OL03",Native=3,Context=0},
  new LynnLine(){Text="I had something very thoughtful I wanted to say, but... could you come a little closer? There. That's what I wanted.",Context=0},
  new LynnLine(){Text="Sometimes I think about how nervous I was on that train. I wish I could have told myself there was someone kind waiting in my future. Someone like you.",Context=0},
  new LynnLine(){Text="We don't have to talk about anything important tonight. I'm happy just being here with you. Goodnight, my love.",Context=0},
  new LynnLine(){Text="I still think about my family before I fall asleep. But now, when I think of home, I think of you, too. I'm glad there's room for both.",Context=0},
  new LynnLine(){Text="Can I tell you something? Sometimes I still get a little nervous asking for a goodnight kiss. Silly, isn't it? I'm going to ask anyway.",Context=0},
  new LynnLine(){Text="I'm quite comfortable like this. If I say goodnight, do we have to fall asleep straight away? I'd like another little minute with you.",Context=0},
  new LynnLine(){Text="It felt a little strange not having to hurry off today. I think I needed that. And now I get to end the day here, with you.",Context=2},
  new LynnLine(){Text="I kept thinking I ought to be doing something. Then I'd remember... it's all right to have a day off. I'm still getting used to letting myself enjoy it.",Context=2},
  new LynnLine(){Text="I liked having a little time to myself today. And I like having this moment with you, too. It's been nice to take things slowly.",Context=2},
  new LynnLine(){Text="I didn't need a big outing for today to feel special. Having a day to myself was lovely. I hope you had a little time for yourself, too.",Context=2},
  new LynnLine(){Text="I got a tricky piece right today. I was so pleased I kept turning it over to look at it. I wanted to tell you before I fell asleep.",Context=1},
  new LynnLine(){Text="I've been turning a problem from the forge over in my head. But it can wait. I'd rather give you a proper goodnight than lie here thinking about hammer strokes.",Context=1}
 };
 /// <summary>
 /// Context is left unset, so it is 0 and every visitor line is eligible on any day.
 /// </summary>
 internal static readonly LynnLine[] Visitor=new LynnLine[]{
  new LynnLine(){Text="It's good. I still miss my family sometimes, but being with {spouseName} makes this feel like home, too. I don't think I have to stop missing one place to be happy in another."},
  new LynnLine(){Text="Oh... it's wonderful. I thought I'd stop getting shy about saying we're married, but apparently not! Please don't make too much of it if you mention this to {spouseName}."},
  new LynnLine(){Text="I'm happy. Back home, women usually choose who they want to marry. I suppose I chose {spouseName} in my heart before I ever said anything. Saying it was the difficult part."},
  new LynnLine(){Text="I like the little moments with {spouseName}. The ones that don't sound very exciting when you tell someone else about them. Sometimes it's just nice to be in the same room."},
  new LynnLine(){Text="I'm happy with {spouseName}. Someday I'd love for us to visit my family together. I have so much I want to show them... though I'll probably spend the whole journey wondering what to say first."}
 };
}
/// <summary>
/// Fields left unset in the catalog keep their defaults, null or 0, and Context 0 means always
/// eligible.
/// </summary>
internal sealed class LynnLine {
 internal string Text,Key,ReplyA,AnswerA,ReplyB,AnswerB;
 internal int Item,Amount,Native,Context;
 /// <summary>
 /// Context 0 matches every day, 1 and 3 match only Work, and 2 matches only TimeOff. Any other
 /// value matches nothing, so such a line is never picked.
 /// </summary>
 internal bool Eligible(LynnDay day){if(Context==0)return true;if(Context==1&&day==LynnDay.Work)return true;if(Context==2&&day==LynnDay.TimeOff)return true;return Context==3&&day==LynnDay.Work;}
}
internal sealed class LynnRotation {
 /// <summary>
 /// Used has one bit per committed index, Last is the latest committed index, and Pending is the
 /// current choice, with -1 meaning none. Serial counts commits and shifts the hash. Token is the
 /// key Pending was chosen for. Completed marks Pending as committed, and Delivering pins Pending.
 /// </summary>
 internal uint Used;internal int Last=-1,Pending=-1,Serial;internal string Token="";internal bool Completed,Delivering;
 /// <summary>
 /// Because each index is a bit in a uint mask, lines can hold at most 32 entries.
 /// </summary>
 internal int Pick(string token,LynnLine[] lines,LynnDay context){
  // With a matching token, a committed or delivering choice is kept even if the day type changed.
  // An uncommitted one is kept only while it is still eligible; otherwise a new pick is made.
  if(token==Token&&Pending>=0&&Pending<lines.Length&&(Completed||Delivering||lines[Pending].Eligible(context)))return Pending;
  // While a delivery is marked but no longer matches the token, every new pick fails.
  if(Delivering)throw new InvalidOperationException("A previous gift delivery needs review.");
  uint eligible=0;for(int i=0;i<lines.Length;i++)if(lines[i].Eligible(context))eligible|=1u<<i;
  // When all eligible lines are used, only their bits are cleared, so lines of other day types
  // keep their used marks.
  uint unseen=eligible&~Used;if(unseen==0){Used&=~eligible;unseen=eligible;}
  // Reached only when no line suits the context, for example with an empty array.
  if(unseen==0)throw new InvalidOperationException("No compatible dialogue.");
  // The line just committed is avoided when a new cycle starts, unless it is the sole candidate:
  // if unseen is only bit 5 and Last is 5, index 5 stays.
  if(Last>=0&&(unseen&~(1u<<Last))!=0)unseen&=~(1u<<Last);
  var candidates=new List<int>();for(int i=0;i<lines.Length;i++)if((unseen&(1u<<i))!=0)candidates.Add(i);
  // The token is hashed with the FNV-1a basis and prime, then Serial is mixed in. The same token
  // and Serial always give the same choice among the same candidates.
  uint h=2166136261u;foreach(char c in token)h=(h^c)*16777619u;h^=(uint)(Serial*unchecked((int)0x9E3779B1));
  // Example: a hash of 23 with 4 candidates gives candidates[3]. Clearing Completed makes later
  // calls with this token return the same index until Commit.
  Pending=candidates[(int)(h%(uint)candidates.Count)];Token=token;Completed=false;return Pending;
 }
 /// <summary>
 /// Calling Commit again does nothing once the choice is completed. Commit requires a prior Pick.
 /// </summary>
 internal void Commit(){if(Completed)return;if(Pending<0||Pending>30)throw new InvalidDataException("Invalid dialogue selection.");
  // Last feeds the repeat check in Pick. checked makes Serial throw instead of wrapping negative,
  // a value that Read would reject.
  Used|=1u<<Pending;Last=Pending;Completed=true;Delivering=false;Serial=checked(Serial+1);}
 /// <summary>
 /// This field order is the saved format and must match Read.
 /// </summary>
 internal void Write(BinaryWriter w){w.Write(Used);w.Write(Last);w.Write(Pending);w.Write(Serial);w.Write(Token);w.Write(Completed);w.Write(Delivering);}
 /// <summary>
 /// count is the length of the owning line array and bounds every index read back.
 /// </summary>
 internal static LynnRotation Read(BinaryReader r,int count){var value=new LynnRotation{Used=r.ReadUInt32(),Last=r.ReadInt32(),Pending=r.ReadInt32(),Serial=r.ReadInt32(),Token=r.ReadString(),Completed=r.ReadBoolean(),Delivering=r.ReadBoolean()};
  // Also rejects contradictory flags: Completed needs a Pending choice, and Delivering needs a
  // Pending choice that is not Completed.
  if(value.Last<-1||value.Last>=count||value.Pending<-1||value.Pending>=count||value.Serial<0||value.Token.Length>180||(value.Used>>count)!=0||(value.Completed&&value.Pending<0)||(value.Delivering&&(value.Pending<0||value.Completed)))throw new InvalidDataException("Invalid saved dialogue rotation.");
  return value;}
}
internal sealed class LynnDialogueState {
 internal LynnRotation Morning=new LynnRotation(),Bedtime=new LynnRotation(),Visitor=new LynnRotation();
 /// <summary>
 /// Writes version byte 1, then Morning, Bedtime and Visitor, as Base64.
 /// </summary>
 internal string Encode(){using(var m=new MemoryStream())using(var w=new BinaryWriter(m,Encoding.UTF8)){w.Write((byte)1);Morning.Write(w);Bedtime.Write(w);Visitor.Write(w);return Convert.ToBase64String(m.ToArray());}}
 /// <summary>
 /// Null or empty text means no saved progress. Invalid Base64 throws from
 /// Convert.FromBase64String.
 /// </summary>
 internal static LynnDialogueState Decode(string text){if(string.IsNullOrEmpty(text))return new LynnDialogueState();if(text.Length>2048)throw new InvalidDataException("Dialogue state too large.");
  using(var m=new MemoryStream(Convert.FromBase64String(text)))using(var r=new BinaryReader(m,Encoding.UTF8)){if(r.ReadByte()!=1)throw new InvalidDataException("Unknown dialogue save version.");
   // 16, 15 and 5 are the catalog array lengths. Any bytes left after the three rotations mean the
   // data is not this format.
   var value=new LynnDialogueState{Morning=LynnRotation.Read(r,16),Bedtime=LynnRotation.Read(r,15),Visitor=LynnRotation.Read(r,5)};if(m.Position!=m.Length)throw new InvalidDataException("Unexpected dialogue data.");return value;}}
}
}
