/*
 * Turns harvest requests, owner commands and receipts into bounded binary packets and parses them
 * back, throwing InvalidDataException on any field outside fixed limits. Each Encode runs a field
 * writer inside Write, which caps output at 16 KiB, and each decode runs Read, which applies the
 * same cap and rejects leftover bytes. A command is the sender peer text followed by a full
 * request, and a receipt embeds the request before its outcome, reason and drop list. The two
 * codec classes expose these as request and reply pairs that share one receipt format.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Wildroot.Runtime
{
    internal static class NativeHarvestWire
    {
        internal const string Operation="meadworks.wildroot.harvest",Command="meadworks.wildroot.harvest.owner";
        internal static readonly Version OperationVersion=new Version(1,0),OwnerVersion=new Version(2,0);
        /// <summary>
        /// Written first in every serialized request, including those inside commands and receipts;
        /// a reader throws on any other value.
        /// </summary>
        const int PayloadVersion=2;
        internal static byte[] Encode(NativeHarvestRequest value)=>Write(w=>Request(w,value));
        internal static NativeHarvestRequest RequestValue(byte[] bytes)=>Read(bytes,Request);
        internal static byte[] Encode(NativeHarvestCommand value)=>Write(w=>{Text(w,value.SenderPeer);Request(w,value.Request);});
        internal static NativeHarvestCommand CommandValue(byte[] bytes)=>Read(bytes,r=>new NativeHarvestCommand{SenderPeer=Text(r),Request=Request(r)});
        /// <summary>
        /// The drop count is capped at 128 and each amount must be at least 1 before it is written.
        /// </summary>
        internal static byte[] Encode(NativeHarvestReceipt value)=>Write(w=>{Request(w,value.Request);w.Write(value.Harvested);Text(w,value.Reason);if(value.Drops.Length>128)throw new InvalidDataException("Harvest drop bound.");w.Write(value.Drops.Length);foreach(var drop in value.Drops){Id(w,drop.Id);if(drop.Amount<1)throw new InvalidDataException("Harvest stack.");w.Write(drop.Amount);}});
        /// <summary>
        /// Besides mirroring the encoder's checks, decoding rejects a drop id repeated from an
        /// earlier entry and any receipt with Harvested false that still lists drops. For example,
        /// ids A, B, A fail at i=2.
        /// </summary>
        internal static NativeHarvestReceipt ReceiptValue(byte[] bytes)=>Read(bytes,r=>{var value=new NativeHarvestReceipt{Request=Request(r),Harvested=r.ReadBoolean(),Reason=Text(r)};int count=r.ReadInt32();if(count<0||count>128)throw new InvalidDataException("Harvest drop bound.");value.Drops=new NativeHarvestDrop[count];for(int i=0;i<count;i++){var drop=new NativeHarvestDrop{Id=Id(r),Amount=r.ReadInt32()};if(drop.Amount<1)throw new InvalidDataException("Harvest stack.");for(int j=0;j<i;j++)if(value.Drops[j].Id==drop.Id)throw new InvalidDataException("Duplicate harvest drop.");value.Drops[i]=drop;}if(!value.Harvested&&count!=0)throw new InvalidDataException("Denied harvest drops.");return value;});
        /// <summary>
        /// Validates before writing so no invalid request is encoded. The field order here must
        /// match the reader exactly: version, root, actor, session, world, target, bonus, radius,
        /// origin x, y, z.
        /// </summary>
        static void Request(BinaryWriter w,NativeHarvestRequest value){ValidateRequest(value);w.Write(PayloadVersion);Text(w,value.Root);Text(w,value.Actor);Text(w,value.Session);w.Write(value.World);Id(w,value.Target);w.Write(value.Bonus);w.Write(value.RequesterRadius);w.Write(value.PrimaryOrigin.x);w.Write(value.PrimaryOrigin.y);w.Write(value.PrimaryOrigin.z);}
        static NativeHarvestRequest Request(BinaryReader r){
            if(r.ReadInt32()!=PayloadVersion)throw new InvalidDataException("Harvest version.");
            string root=Text(r),actor=Text(r),session=Text(r);
            long world=r.ReadInt64();
            var target=Id(r);
            int bonus=r.ReadInt32();
            float radius=r.ReadSingle();
            var origin=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
            var value=new NativeHarvestRequest(radius,origin)
            {
                Root=root,
                Actor=actor,
                Session=session,
                World=world,
                Target=target,
                Bonus=bonus
            };
            // Rechecks the decoded value, so received requests obey the same rules as sent ones.
            ValidateRequest(value);return value;}
        static bool Finite(float value)=>!float.IsNaN(value)&&!float.IsInfinity(value);
        static void ValidateRequest(NativeHarvestRequest value){
            // Root must parse as a 32-digit hex GUID with no hyphens, world must be nonzero, and
            // bonus must lie in 0 to 10000 inclusive.
            if(!Guid.TryParseExact(value.Root,"N",out _)||value.World==0||value.Bonus<0||value.Bonus>10000)
                throw new InvalidDataException("Harvest identity.");
            // NaN and infinite values are refused; a radius of exactly zero passes, a negative one
            // does not.
            if(!Finite(value.RequesterRadius)||value.RequesterRadius<0f||!Finite(value.PrimaryOrigin.x)||!Finite(value.PrimaryOrigin.y)||!Finite(value.PrimaryOrigin.z))
                throw new InvalidDataException("Harvest geometry.");
        }
        /// <summary>
        /// ZDOID.None is refused on both sides; an id is written as the 64-bit UserID followed by
        /// the 32-bit ID.
        /// </summary>
        static void Id(BinaryWriter w,ZDOID id){if(id==ZDOID.None)throw new InvalidDataException("Harvest target.");w.Write(id.UserID);w.Write(id.ID);}
        static ZDOID Id(BinaryReader r){var value=new ZDOID(r.ReadInt64(),r.ReadUInt32());if(value==ZDOID.None)throw new InvalidDataException("Harvest target.");return value;}
        static void Text(BinaryWriter w,string value){Validate(value);w.Write(value);}
        static string Text(BinaryReader r){string value=r.ReadString();Validate(value);return value;}
        /// <summary>
        /// Every string must be non-blank, at most 128 UTF-16 characters, and free of carriage
        /// return, line feed and NUL.
        /// </summary>
        static void Validate(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>128||value.IndexOfAny(new[]{'\r','\n','\0'})>=0)throw new InvalidDataException("Harvest text.");}
        /// <summary>
        /// The writer leaves the stream open so its disposal only flushes, letting the length check
        /// and ToArray run afterwards.
        /// </summary>
        static byte[] Write(Action<BinaryWriter> write){using(var stream=new MemoryStream()){using(var writer=new BinaryWriter(stream,Encoding.UTF8,true))write(writer);if(stream.Length>16*1024)throw new InvalidDataException("Harvest packet bound.");return stream.ToArray();}}
        /// <summary>
        /// Once the reader returns, any unread byte makes the whole packet invalid.
        /// </summary>
        static T Read<T>(byte[] bytes,Func<BinaryReader,T> read){if(bytes==null||bytes.Length>16*1024)throw new InvalidDataException("Harvest packet bound.");using(var stream=new MemoryStream(bytes,false))using(var reader=new BinaryReader(stream,Encoding.UTF8)){var value=read(reader);if(stream.Position!=stream.Length)throw new InvalidDataException("Harvest trailing bytes.");return value;}}
    }
    internal sealed class NativeHarvestCodec:IOperationCodec<NativeHarvestRequest,NativeHarvestReceipt>
    {
        public byte[] EncodeRequest(NativeHarvestRequest value)=>NativeHarvestWire.Encode(value);
        public NativeHarvestRequest DecodeRequest(byte[] bytes)=>NativeHarvestWire.RequestValue(bytes);
        public byte[] EncodeReply(NativeHarvestReceipt value)=>NativeHarvestWire.Encode(value);
        public NativeHarvestReceipt DecodeReply(byte[] bytes)=>NativeHarvestWire.ReceiptValue(bytes);
    }
    /// <summary>
    /// Differs from the request codec only on the request side, which carries the sender peer ahead
    /// of the request.
    /// </summary>
    internal sealed class NativeHarvestCommandCodec:IOperationCodec<NativeHarvestCommand,NativeHarvestReceipt>
    {
        public byte[] EncodeRequest(NativeHarvestCommand value)=>NativeHarvestWire.Encode(value);
        public NativeHarvestCommand DecodeRequest(byte[] bytes)=>NativeHarvestWire.CommandValue(bytes);
        public byte[] EncodeReply(NativeHarvestReceipt value)=>NativeHarvestWire.Encode(value);
        public NativeHarvestReceipt DecodeReply(byte[] bytes)=>NativeHarvestWire.ReceiptValue(bytes);
    }
}
