/*
 * Validates a replay file's structure and extracts its game version, size and length without
 * reading payload contents. Inspect checks the size and signature and reads the version string. It
 * then finds a JSON metadata block using a length stored in the last four bytes. Finally it walks
 * every data block between the header and that metadata to confirm the file is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NorvoLia
{
    // League ROFL payload 파일을 읽는 읽기 전용 헤더 보조 클래스.
    sealed class ReplayFile
    {
        internal string Version;
        internal long Size;
        /// <summary>
        /// Game length from the metadata divided by 1000, so at most 86,400.
        /// </summary>
        internal double Seconds;

        internal static ReplayFile Inspect(string path)
        {
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (BinaryReader reader = new BinaryReader(input, Encoding.UTF8))
            {
                // Accepts from 300 bytes up to exactly 100 MiB.
                if (input.Length < 300 || input.Length > 104857600) throw new InvalidDataException("리플레이 파일 크기를 확인해주세요.");
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIOT" || reader.ReadUInt16() != 2) throw new InvalidDataException("현재 지원하는 ROFL 리플레이 형식이 아닙니다.");
                input.Position = 14;
                int versionLength = reader.ReadByte();
                string version = Encoding.ASCII.GetString(reader.ReadBytes(versionLength));
                if (!Regex.IsMatch(version, "^\\d+\\.\\d+\\.\\d+\\.\\d+$")) throw new InvalidDataException("리플레이의 게임 버전을 읽지 못했습니다.");
                long dataStart = input.Position;
                input.Position = input.Length - 4;
                uint metadataLength = reader.ReadUInt32();
                // Example: a 10,000-byte file with metadataLength 1,000 gives metadataStart 8,740;
                // the JSON is read from 8,996 to 9,995, and the length field sits at 9,996.
                long metadataStart = input.Length - 4 - metadataLength - 256;
                if (metadataLength < 2 || metadataLength > 1048576 || metadataStart <= dataStart) throw new InvalidDataException("리플레이 다운로드가 아직 완성되지 않았습니다.");
                input.Position = metadataStart + 256;
                Dictionary<string, object> metadata = Json.Decode(Encoding.UTF8.GetString(reader.ReadBytes((int)metadataLength)));
                double gameLength = Json.Number(metadata, "gameLength", -1);
                if (gameLength < 0 || gameLength > 86400000) throw new InvalidDataException("리플레이 경기 시간을 확인하지 못했습니다.");
                input.Position = dataStart;
                int blocks = 0;
                // Each block has a 17-byte header: 9 skipped bytes, then two lengths, with the
                // second used when nonzero. Blocks must end exactly at metadataStart or the checks
                // throw.
                while (input.Position < metadataStart)
                {
                    if (metadataStart - input.Position < 17 || ++blocks > 20000) throw new InvalidDataException("리플레이 데이터가 완성되지 않았습니다.");
                    input.Position += 9; uint length = reader.ReadUInt32(), raw = reader.ReadUInt32();
                    long payload = raw > 0 ? raw : length;
                    if (payload > metadataStart - input.Position) throw new InvalidDataException("리플레이 데이터가 완성되지 않았습니다.");
                    input.Position += payload;
                }
                return new ReplayFile { Version = version, Size = input.Length, Seconds = gameLength / 1000 };
            }
        }
    }
}
