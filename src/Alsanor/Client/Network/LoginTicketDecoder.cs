/*
 * Builds the fixed-size login request and parses the login server's accept body into a
 * LoginTicket. The ticket is only accepted when one of the body's 160-byte server entries matches
 * the expected address and character port.
 */
using System.Buffers.Binary;
using System.IO;
using System.Net;

namespace Alsanor.Client.Network;

internal record LoginTicket(uint Account,uint Id1,uint Id2,byte Sex,int CharPort);

internal static class LoginWireCodec {
 internal static bool ValidCredential(string? value)=>value is not null && value.Length is >=1 and <=23 && value.All(c=>c is >=' ' and <='~');
 internal static byte[] Login(string user,string password){
  if(!ValidCredential(user)||!ValidCredential(password))throw new ArgumentException("Account and password require 1–23 ASCII characters.");
  // The request is 55 bytes: opcode 100 little-endian at offset 0, user from offset 6 and password
  // from offset 30. The 23-character limit keeps each value inside its field, and the unused bytes
  // stay zero.
  var request=new byte[55]; BinaryPrimitives.WriteUInt16LittleEndian(request,100); System.Text.Encoding.ASCII.GetBytes(user).CopyTo(request,6); System.Text.Encoding.ASCII.GetBytes(password).CopyTo(request,30); return request;}
 internal static LoginTicket LoginAccept(ReadOnlySpan<byte> body,IPAddress expectedAddress,int expectedCharacterPort){
  // At least 220 bytes are needed, a 60-byte header plus one entry, and the rest must be whole
  // entries; for example 380 = 60 + 2×160 passes. Byte 42, later stored as Sex, must be 0 or 1.
  if(body.Length<220||(body.Length-60)%160!=0||body[42]>1)throw new InvalidDataException("Incompatible login response.");
  // The first matching entry wins. Account is read from offset 4, Id1 from offset 0 and Id2 from
  // offset 8.
  for(int o=60;o<body.Length;o+=160)if(new IPAddress(body.Slice(o,4)).Equals(expectedAddress)&&BinaryPrimitives.ReadUInt16LittleEndian(body[(o+4)..])==expectedCharacterPort)return new(BinaryPrimitives.ReadUInt32LittleEndian(body[4..]),BinaryPrimitives.ReadUInt32LittleEndian(body),BinaryPrimitives.ReadUInt32LittleEndian(body[8..]),body[42],expectedCharacterPort);
  throw new InvalidDataException("The character destination does not match the selected endpoint.");}
}
