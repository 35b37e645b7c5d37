/*
 * Decodes an in-memory RIFF WAV into float samples in file order, which is interleaved for stereo.
 * It walks the chunk list, validates the "fmt " chunk and keeps the "data" chunk. Anything other
 * than mono or stereo 16-bit PCM is rejected.
 */
using System.IO;
using System.Text;
namespace LanleVo.Radio;
public sealed class PcmWave{public float[] samples;public int channels;public int rate;
  public static PcmWave Decode(byte[] bytes){using var memory=new MemoryStream(bytes,false);using var r=new BinaryReader(memory);
    if(bytes.Length<12||Encoding.ASCII.GetString(r.ReadBytes(4))!="RIFF")throw new InvalidDataException("Expected RIFF WAV");
    // The RIFF size excludes the 8-byte header, so the end is fileSize+8, compared in ulong to
    // avoid overflow.
    var fileSize=r.ReadUInt32();if(fileSize+8UL>(ulong)bytes.Length)throw new InvalidDataException("Truncated WAV");var end=(long)fileSize+8;
    if(Encoding.ASCII.GetString(r.ReadBytes(4))!="WAVE")throw new InvalidDataException("Expected WAV header");
    int ch=0, rate=0, align=0, bits=0; byte[] data=null;
    while(memory.Position+8<=end){string id=Encoding.ASCII.GetString(r.ReadBytes(4));var size=r.ReadUInt32();
      // Chunks are padded to even length, so a 5-byte chunk advances 6 bytes; sizes above
      // int.MaxValue would not fit ReadBytes.
      var next=memory.Position+size+(size&1);if(next>end||size>int.MaxValue)throw new InvalidDataException("Truncated WAV chunk");
      if(id=="fmt "){if(size<16||r.ReadUInt16()!=1)throw new InvalidDataException("Use PCM 16-bit WAV");ch=r.ReadUInt16();rate=r.ReadInt32();r.ReadUInt32();align=r.ReadUInt16();bits=r.ReadUInt16();
        if((ch!=1&&ch!=2)||rate<8000||rate>192000||bits!=16||align!=ch*2)throw new InvalidDataException("Use mono/stereo PCM 16-bit WAV");}
      else if(id=="data")data=r.ReadBytes((int)size);memory.Position=next;}
    // Whole frames only: stereo data must be a multiple of 4 bytes.
    if(ch==0||data==null||data.Length==0||data.Length%align!=0)throw new InvalidDataException("Missing or incomplete WAV samples");
    var wave=new PcmWave{channels=ch,rate=rate,samples=new float[data.Length/2]};
    // Little-endian 16-bit to float: bytes 00 80 give -32768, which becomes -1.0.
    for(int i=0;i<wave.samples.Length;i++)wave.samples[i]=(short)(data[i*2]|data[i*2+1]<<8)/32768f; return wave;}}
