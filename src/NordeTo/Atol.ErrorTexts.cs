/*
 * Turns a one-byte device error code into error text and stores it in Error for this
 * SerialSocketPort-derived class. CreateTextError starts from a default detail text and replaces
 * it with a StringTable entry when the code is one it recognises. For code 0xEE it also reads
 * register 55 through GetValueInRegistr and decodes two 16-bit big-endian fields from the reply.
 * It then builds a longer message from those fields or falls back to the standard layout. The
 * caller's TextError always comes first in the composed message. The same partial class also
 * declares the enProtocol enumeration.
 */
using Microsoft.CSharp.RuntimeBinder;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace NordeTo
{
    public partial class Atol : SerialSocketPort
    {
        /// <summary>
        /// Builds the message in a single pass: choose DetailsErr from ErrorByte, then concatenate
        /// TextError, the code and the detail into Error. Every path ends in return true, including
        /// unknown codes and a failed register read, so the result never signals failure; callers
        /// get the outcome only through Error. TextError is concatenated as given, so a null prefix
        /// adds nothing to the text.
        /// </summary>
        public bool CreateTextError(byte ErrorByte, string TextError)
        {

            // Fallback detail text, kept for any ErrorByte not matched by the switch below. It is
            // also kept for 0xEE when the register reply is too short or the read throws.
            // Assigning it up front means DetailsErr is never unassigned when the final message is
            // built.
            string DetailsErr = StringTable.Get(-955236248);

            // A flat switch maps each known code to its own StringTable key. Codes that are not
            // listed, such as 0x00, 0x02 to 0x07, 0x09 or 0x17, match no case and keep the default
            // text. Each case only assigns DetailsErr and breaks, so control always reaches the
            // common message at the end, except for the extended 0xEE path.
            switch (ErrorByte)
            {
                // Cases are ordered by ascending code value. This makes it easier to see which
                // codes are handled and where a new one should go.
                case 0x01:
                    DetailsErr = StringTable.Get(-955236289);
                    break;
                case 0x08:
                    DetailsErr = StringTable.Get(-955235360);
                    break;
                case 0x0A:
                    DetailsErr = StringTable.Get(-955235407);
                    break;
                case 0x0B:
                    DetailsErr = StringTable.Get(-955235518);
                    break;
                case 0x0C:
                    DetailsErr = StringTable.Get(-955235579);
                    break;
                case 0x0D:
                    DetailsErr = StringTable.Get(-955235596);
                    break;
                case 0x0E:
                    DetailsErr = StringTable.Get(-955235793);
                    break;
                case 0x0F:
                    DetailsErr = StringTable.Get(-955234914);
                    break;
                case 0x10:
                    DetailsErr = StringTable.Get(-955235005);
                    break;
                case 0x11:
                    DetailsErr = StringTable.Get(-955235112);
                    break;
                case 0x12:
                    DetailsErr = StringTable.Get(-955235083);
                    break;
                case 0x13:
                    DetailsErr = StringTable.Get(-955235140);
                    break;
                case 0x14:
                    DetailsErr = StringTable.Get(-955235201);
                    break;
                case 0x15:
                    DetailsErr = StringTable.Get(-955235310);
                    break;
                case 0x16:
                    DetailsErr = StringTable.Get(-955234365);
                    break;
                case 0x18:
                    DetailsErr = StringTable.Get(-955234370);
                    break;
                case 0x19:
                    DetailsErr = StringTable.Get(-955234449);
                    break;
                case 0x1A:
                    DetailsErr = StringTable.Get(-955234594);
                    break;
                case 0x1B:
                    DetailsErr = StringTable.Get(-955234635);
                    break;
                case 0x1E:
                    DetailsErr = StringTable.Get(-955233854);
                    break;
                case 0x1F:
                    DetailsErr = StringTable.Get(-955233909);
                    break;
                case 0x20:
                    DetailsErr = StringTable.Get(-955233954);
                    break;
                case 0x21:
                    DetailsErr = StringTable.Get(-955234045);
                    break;
                // The run jumps here from 0x21 to 0x3D, so codes 0x22 to 0x3C get the default
                // text.
                case 0x3D:
                    DetailsErr = StringTable.Get(-955234102);
                    break;
                case 0x3E:
                    DetailsErr = StringTable.Get(-955234065);
                    break;
                case 0x3F:
                    DetailsErr = StringTable.Get(-955234222);
                    break;
                case 0x40:
                    DetailsErr = StringTable.Get(-955234203);
                    break;
                case 0x41:
                    DetailsErr = StringTable.Get(-955233314);
                    break;
                case 0x42:
                    DetailsErr = StringTable.Get(-955233401);
                    break;
                case 0x43:
                    DetailsErr = StringTable.Get(-955233436);
                    break;
                case 0x44:
                    DetailsErr = StringTable.Get(-955233545);
                    break;
                case 0x45:
                    DetailsErr = StringTable.Get(-955233630);
                    break;
                case 0x46:
                    DetailsErr = StringTable.Get(-955233749);
                    break;
                // Another gap: 0x47 to 0x65 have no case and keep the default detail.
                case 0x66:
                    DetailsErr = StringTable.Get(-955232772);
                    break;
                case 0x67:
                    DetailsErr = StringTable.Get(-955232933);
                    break;
                case 0x68:
                    DetailsErr = StringTable.Get(-955232954);
                    break;
                case 0x69:
                    DetailsErr = StringTable.Get(-955233021);
                    break;
                case 0x6A:
                    DetailsErr = StringTable.Get(-955233042);
                    break;
                case 0x6B:
                    DetailsErr = StringTable.Get(-955233145);
                    break;
                case 0x6C:
                    DetailsErr = StringTable.Get(-955233204);
                    break;
                case 0x6D:
                    DetailsErr = StringTable.Get(-955233263);
                    break;
                case 0x6E:
                    DetailsErr = StringTable.Get(-955232310);
                    break;
                case 0x6F:
                    DetailsErr = StringTable.Get(-955232363);
                    break;
                case 0x70:
                    DetailsErr = StringTable.Get(-955232408);
                    break;
                case 0x71:
                    DetailsErr = StringTable.Get(-955232521);
                    break;
                case 0x72:
                    DetailsErr = StringTable.Get(-955232696);
                    break;
                case 0x73:
                    DetailsErr = StringTable.Get(-955232765);
                    break;
                // 0x74 is skipped between 0x73 and 0x75, and 0x77 to 0x79 are skipped before 0x7A.
                // All of these fall back to the default text.
                case 0x75:
                    DetailsErr = StringTable.Get(-955231842);
                    break;
                case 0x76:
                    DetailsErr = StringTable.Get(-955231909);
                    break;
                case 0x7A:
                    DetailsErr = StringTable.Get(-955231888);
                    break;
                case 0x7B:
                    DetailsErr = StringTable.Get(-955232045);
                    break;
                case 0x7C:
                    DetailsErr = StringTable.Get(-955232116);
                    break;
                case 0x7D:
                    DetailsErr = StringTable.Get(-955232151);
                    break;
                case 0x7E:
                    DetailsErr = StringTable.Get(-955232254);
                    break;
                case 0x7F:
                    DetailsErr = StringTable.Get(-955231265);
                    break;
                case 0x80:
                    DetailsErr = StringTable.Get(-955231334);
                    break;
                case 0x81:
                    DetailsErr = StringTable.Get(-955231413);
                    break;
                case 0x82:
                    DetailsErr = StringTable.Get(-955231460);
                    break;
                case 0x84:
                    DetailsErr = StringTable.Get(-955231501);
                    break;
                case 0x86:
                    DetailsErr = StringTable.Get(-955231584);
                    break;
                case 0x87:
                    DetailsErr = StringTable.Get(-955231735);
                    break;
                case 0x88:
                    DetailsErr = StringTable.Get(-955230730);
                    break;
                case 0x89:
                    DetailsErr = StringTable.Get(-955230789);
                    break;
                case 0x8A:
                    DetailsErr = StringTable.Get(-955230878);
                    break;
                case 0x8C:
                    DetailsErr = StringTable.Get(-955230969);
                    break;
                case 0x8D:
                    DetailsErr = StringTable.Get(-955231016);
                    break;
                case 0x8E:
                    DetailsErr = StringTable.Get(-955231095);
                    break;
                case 0x8F:
                    DetailsErr = StringTable.Get(-955231168);
                    break;
                case 0x91:
                    DetailsErr = StringTable.Get(-955231195);
                    break;
                case 0x92:
                    DetailsErr = StringTable.Get(-955230232);
                    break;
                case 0x93:
                    DetailsErr = StringTable.Get(-955230331);
                    break;
                case 0x94:
                    DetailsErr = StringTable.Get(-955230378);
                    break;
                case 0x95:
                    DetailsErr = StringTable.Get(-955230345);
                    break;
                case 0x96:
                    DetailsErr = StringTable.Get(-955230454);
                    break;
                case 0x97:
                    DetailsErr = StringTable.Get(-955230467);
                    break;
                case 0x98:
                    DetailsErr = StringTable.Get(-955230544);
                    break;
                case 0x9A:
                    DetailsErr = StringTable.Get(-955230595);
                    break;
                case 0x9B:
                    DetailsErr = StringTable.Get(-955230668);
                    break;
                case 0x9C:
                    DetailsErr = StringTable.Get(-955229713);
                    break;
                case 0x9D:
                    DetailsErr = StringTable.Get(-955229854);
                    break;
                case 0x9E:
                    DetailsErr = StringTable.Get(-955229957);
                    break;
                case 0x9F:
                    DetailsErr = StringTable.Get(-955230080);
                    break;
                case 0xA0:
                    DetailsErr = StringTable.Get(-955230137);
                    break;
                case 0xA1:
                    DetailsErr = StringTable.Get(-955230100);
                    break;
                case 0xA2:
                    DetailsErr = StringTable.Get(-955229245);
                    break;
                case 0xA3:
                    DetailsErr = StringTable.Get(-955229294);
                    break;
                case 0xA4:
                    DetailsErr = StringTable.Get(-955229265);
                    break;
                case 0xA5:
                    DetailsErr = StringTable.Get(-955229320);
                    break;
                case 0xA6:
                    DetailsErr = StringTable.Get(-955229389);
                    break;
                case 0xA7:
                    DetailsErr = StringTable.Get(-955229494);
                    break;
                case 0xA8:
                    DetailsErr = StringTable.Get(-955229459);
                    break;
                case 0xA9:
                    DetailsErr = StringTable.Get(-955229520);
                    break;
                case 0xAA:
                    DetailsErr = StringTable.Get(-955229573);
                    break;
                case 0xAB:
                    DetailsErr = StringTable.Get(-955229596);
                    break;
                case 0xAC:
                    DetailsErr = StringTable.Get(-955229653);
                    break;
                case 0xAD:
                    DetailsErr = StringTable.Get(-955228686);
                    break;
                case 0xAE:
                    DetailsErr = StringTable.Get(-955228797);
                    break;
                case 0xB0:
                    DetailsErr = StringTable.Get(-955228818);
                    break;
                case 0xB1:
                    DetailsErr = StringTable.Get(-955228965);
                    break;
                case 0xB2:
                    DetailsErr = StringTable.Get(-955229008);
                    break;
                // 0xB3 uses the same StringTable key as 0xB2, so both codes produce identical
                // detail text. Change one key independently if the two codes need different
                // wording.
                case 0xB3:
                    DetailsErr = StringTable.Get(-955229008);
                    break;
                case 0xB4:
                    DetailsErr = StringTable.Get(-955229079);
                    break;
                case 0xB5:
                    DetailsErr = StringTable.Get(-955229134);
                    break;
                case 0xB6:
                    DetailsErr = StringTable.Get(-955228173);
                    break;
                case 0xB7:
                    DetailsErr = StringTable.Get(-955228238);
                    break;
                case 0xB8:
                    DetailsErr = StringTable.Get(-955228337);
                    break;
                case 0xBA:
                    DetailsErr = StringTable.Get(-955228318);
                    break;
                // 0xBB to 0xBD and 0xC0 to 0xC7 have no case and fall back to the default detail.
                case 0xBE:
                    DetailsErr = StringTable.Get(-955228455);
                    break;
                case 0xBF:
                    DetailsErr = StringTable.Get(-955228486);
                    break;
                case 0xC8:
                    DetailsErr = StringTable.Get(-955228557);
                    break;
                case 0xC9:
                    DetailsErr = StringTable.Get(-955227690);
                    break;
                case 0xCA:
                    DetailsErr = StringTable.Get(-955227765);
                    break;
                case 0xCB:
                    DetailsErr = StringTable.Get(-955227812);
                    break;
                case 0xCC:
                    DetailsErr = StringTable.Get(-955227887);
                    break;
                case 0xCD:
                    DetailsErr = StringTable.Get(-955227870);
                    break;
                case 0xCF:
                    DetailsErr = StringTable.Get(-955227909);
                    break;
                case 0xD0:
                    DetailsErr = StringTable.Get(-955228030);
                    break;
                case 0xD1:
                    DetailsErr = StringTable.Get(-955228143);
                    break;
                case 0xD2:
                    DetailsErr = StringTable.Get(-955227170);
                    break;
                case 0xD3:
                    DetailsErr = StringTable.Get(-955227205);
                    break;
                case 0xD4:
                    DetailsErr = StringTable.Get(-955227322);
                    break;
                case 0xD5:
                    DetailsErr = StringTable.Get(-955227369);
                    break;
                case 0xD6:
                    DetailsErr = StringTable.Get(-955227430);
                    break;
                case 0xD7:
                    DetailsErr = StringTable.Get(-955227417);
                    break;
                case 0xD8:
                    DetailsErr = StringTable.Get(-955227484);
                    break;
                case 0xD9:
                    DetailsErr = StringTable.Get(-955227535);
                    break;
                case 0xDA:
                    DetailsErr = StringTable.Get(-955227610);
                    break;
                case 0xDB:
                    DetailsErr = StringTable.Get(-955226653);
                    break;
                case 0xDC:
                    DetailsErr = StringTable.Get(-955226708);
                    break;
                case 0xDD:
                    DetailsErr = StringTable.Get(-955226809);
                    break;
                case 0xDE:
                    DetailsErr = StringTable.Get(-955226844);
                    break;
                case 0xDF:
                    DetailsErr = StringTable.Get(-955226889);
                    break;
                case 0xE0:
                    DetailsErr = StringTable.Get(-955227078);
                    break;
                case 0xE1:
                    DetailsErr = StringTable.Get(-955226277);
                    break;
                case 0xE4:
                    DetailsErr = StringTable.Get(-955226256);
                    break;
                case 0xE5:
                    DetailsErr = StringTable.Get(-955226469);
                    break;
                case 0xE6:
                    DetailsErr = StringTable.Get(-955226496);
                    break;
                case 0xE7:
                    DetailsErr = StringTable.Get(-955226519);
                    break;
                case 0xE8:
                    DetailsErr = StringTable.Get(-955225654);
                    break;
                case 0xE9:
                    DetailsErr = StringTable.Get(-955225725);
                    break;
                case 0xEA:
                    DetailsErr = StringTable.Get(-955225788);
                    break;
                case 0xEB:
                    DetailsErr = StringTable.Get(-955225835);
                    break;
                case 0xEC:
                    DetailsErr = StringTable.Get(-955225898);
                    break;
                case 0xED:
                    DetailsErr = StringTable.Get(-955225921);
                    break;
                // 0xEE is the only code that queries the device again for more detail. It can
                // return early with its own message format instead of the common one built after
                // the switch.
                case 0xEE:
                    // The try wraps the register read and the decoding. Any exception from
                    // GetValueInRegistr or later steps lands in the catch, which breaks out to the
                    // standard message with the default detail.
                    try
                    {
                        byte[] ErrorRegister;
                        // Reads register 55, with the remaining arguments set to zero, as a byte
                        // array. This is a second exchange with the device made while an error is
                        // already being reported, so it depends on the port still responding.
                        ErrorRegister = GetValueInRegistr(55, 0, 0, typeof(byte[]), 0, 0);

                        // At least eight bytes are needed because the decoding reads indexes 4 to
                        // 7. A shorter reply skips the extended message and, through the break
                        // below, produces the standard message with the default detail.
                        if (ErrorRegister.Length >= 8)
                        {
                            int ErrorDevice, ErrorToBlocks;

                            // Combines bytes 4 and 5 as a big-endian 16-bit value: the high byte
                            // is shifted left 8 bits and ORed with the low byte. Example: bytes
                            // 0x01 and 0x03 give 0x0103, which is 259.
                            ErrorDevice = (ErrorRegister[4] << 8) | ErrorRegister[5];
                            // Same big-endian combination for bytes 6 and 7. Example: 0x00 and
                            // 0x2A give 42, which appears in the message as the block count field.
                            ErrorToBlocks = (ErrorRegister[6] << 8) | ErrorRegister[7];

                            // Sub-codes come in two groups, 0x0101 to 0x0109 and 0x0201 to 0x0209.
                            // Any other value leaves DetailsErr at the default text, but the
                            // extended message below is still built with the raw numbers.
                            switch (ErrorDevice)
                            {
                                // Each sub-code, like each top-level code, maps to its own
                                // StringTable key.
                                case 0x0101:
                                    DetailsErr = StringTable.Get(-955225986);
                                    break;
                                case 0x0102:
                                    DetailsErr = StringTable.Get(-955225143);
                                    break;
                                case 0x0103:
                                    DetailsErr = StringTable.Get(-955225298);
                                    break;
                                case 0x0104:
                                    DetailsErr = StringTable.Get(-955225407);
                                    break;
                                case 0x0105:
                                    DetailsErr = StringTable.Get(-955225416);
                                    break;
                                case 0x0106:
                                    DetailsErr = StringTable.Get(-955225473);
                                    break;
                                case 0x0107:
                                    DetailsErr = StringTable.Get(-955225538);
                                    break;
                                case 0x0108:
                                    DetailsErr = StringTable.Get(-955224677);
                                    break;
                                case 0x0109:
                                    DetailsErr = StringTable.Get(-955224730);
                                    break;
                                case 0x0201:
                                    DetailsErr = StringTable.Get(-955224861);
                                    break;
                                case 0x0202:
                                    DetailsErr = StringTable.Get(-955224966);
                                    break;
                                case 0x0203:
                                    DetailsErr = StringTable.Get(-955224141);
                                    break;
                                case 0x0204:
                                    DetailsErr = StringTable.Get(-955224270);
                                    break;
                                case 0x0205:
                                    DetailsErr = StringTable.Get(-955224423);
                                    break;
                                case 0x0206:
                                    DetailsErr = StringTable.Get(-955224490);
                                    break;
                                case 0x0207:
                                    DetailsErr = StringTable.Get(-955224537);
                                    break;
                                case 0x0208:
                                    DetailsErr = StringTable.Get(-955223736);
                                    break;
                                case 0x0209:
                                    DetailsErr = StringTable.Get(-955223917);
                                    break;
                            }

                            // Extended layout: prefix, code, device error number, detail text and
                            // block count, joined by fixed StringTable separators. ErrorByte and
                            // ErrorDevice both print as decimal integers, so 0xEE appears as 238
                            // and 0x0103 as 259, not in hex.
                            Error = TextError + StringTable.Get(-955223964) + ErrorByte + StringTable.Get(-955224046) + ErrorDevice.ToString() + StringTable.Get(-955224054) + DetailsErr + StringTable.Get(-955224064) + ErrorToBlocks + StringTable.Get(-955224008);
                            // Returns here so the common message below does not overwrite the
                            // extended one.
                            return true;
                        }

                        // Reached only when the reply was shorter than eight bytes. The break
                        // leaves the outer switch, and the standard message is built with the
                        // default detail.
                        break;
                    }
                    catch
                    {
                        // Exceptions are swallowed here. The code still yields a message, with the
                        // default detail, instead of propagating the failure to the caller.
                        break;
                    }
            }

            // Standard layout used for every code except a fully decoded 0xEE: prefix, the code as
            // a decimal number, then the detail text. It reuses the same opening and closing
            // separators as the extended layout but leaves out the device and block fields.
            // Example: ErrorByte 0x0A prints as 10.
            Error = TextError + StringTable.Get(-955223964) + ErrorByte + StringTable.Get(-955224054) + DetailsErr + StringTable.Get(-955224008);

            // Always true, whether the code was recognised, unknown or 0xEE with a failed read.
            return true;
        }

        /// <summary>
        /// Nested enumeration of protocol choices. Explicit values keep each member tied to a fixed
        /// integer, so casting between int and enProtocol stays stable if members are reordered.
        /// </summary>
        public enum enProtocol
        {
            /// <summary>
            /// Zero, which is also the value of an enProtocol field that is never assigned.
            /// </summary>
            Null = 0,
            /// <summary>
            /// Value 1, sitting between Null and the two numbered versions.
            /// </summary>
            Auto = 1,
            /// <summary>
            /// The numeric value equals the version number in the member name, so 2 casts to
            /// Version2.
            /// </summary>
            Version2 = 2,
            /// <summary>
            /// Likewise 3 maps to Version3. Any other integer cast to enProtocol yields an unnamed
            /// value.
            /// </summary>
            Version3 = 3
        }
    }
}
