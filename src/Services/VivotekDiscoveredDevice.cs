/*
 * Parses one probe reply into the fields of a discovered device. The sender's address goes into
 * either the regular or the link-local field; the serial is found by skipping a variable-length
 * field whose length byte sits at index 6, and the model name is read as a length-prefixed UTF-8
 * string after a fixed byte marker. A reply too short to hold a serial, or whose serial is
 * rejected, ends with an empty SerialNumber, which the discovery loop treats as no device.
 */
using System;
using System.Text;

using JalveRen.Utils;

namespace JalveRen.Services
{
    public class VivotekDiscoveredDevice : IDiscoveredDevice
    {
        protected static readonly int FW_VER_LENGTH_INDEX = 6;          // FWバージョンの長さが書いてあるindex
        protected static readonly int FW_VER_TO_SERIAL_OFFSET = 3;      // FWのバージョンが書いてある長さからシリアルが書かれている部分の長さ
        protected static readonly int SERIAL_BYTES = 6;                 // シリアルが書いてある長さ
        protected static readonly int SERIAL_TO_MODEL_NAME_LENGTH_OFFSET = 18;  // シリアルからモデル名の長さが書いてある部分の長さ
        protected static readonly byte MODEL_NAME_LENGTH_INDEX_JUDGE_DATA = 22; // Model Nameの長さが書いてある所の判定用データ

        protected readonly string ipAddress;            // IPアドレス
        protected readonly string linkLocalAddress;     // リンクローカルアドレス
        protected string serialNumber;                  // シリアル
        protected readonly string rawModelName;         // モデル名
        protected readonly string destination;          // 探索に使用したインターフェースアドレス
        public string IPAddress { get { return ipAddress; } }
        public string LinklocalAddress { get { return linkLocalAddress; } }
        public string SerialNumber { get { return serialNumber; } }
        public string InvalidIPAddress { get { return "no"; } }
        public string DnsName { get { return ""; } }
        public string Brand { get { return ""; } }
        public string RawModelName { get { return rawModelName; } }
        public string Name { get { return TranslateModelName(rawModelName); } }
        public string Destination { get { return destination; } }

        public static string TranslateModelName(string model)
        {
            // A null or empty model falls to the second branch and yields the prefix word followed
            // by a space only.
            if (!string.IsNullOrEmpty(model) && model.StartsWith("DV-C"))
                return "SECOM " + model;
            else
                return "VIVOTEK " + model;
        }

        public VivotekDiscoveredDevice(byte[] rawData, string selfAddress, string destAddress)
        {
            // Exactly one of the two address fields holds the sender's address; the other is an
            // empty string.
            if (IPCalc.IsLinkLocalAddress(selfAddress))
            {
                ipAddress = "";
                linkLocalAddress = selfAddress;
            }
            else
            {
                ipAddress = selfAddress;
                linkLocalAddress = "";
            }
            destination = destAddress;

            // Index 6 must exist to read the field length; null or shorter data leaves no serial
            // and no model name.
            if (rawData == null || rawData.Length <= FW_VER_LENGTH_INDEX)
            {
                serialNumber = "";
                return;
            }
            // Example: rawData[6] = 10 gives serialIndex 10 + 6 + 3 = 19, so the serial occupies
            // bytes 19 to 24 and the data must be at least 25 bytes long.
            int serialIndex = rawData[FW_VER_LENGTH_INDEX] + FW_VER_LENGTH_INDEX + FW_VER_TO_SERIAL_OFFSET;
            if (rawData.Length < serialIndex + SERIAL_BYTES)
            {
                serialNumber = "";
                return;
            }
            // The six bytes become twelve uppercase hex digits; BitConverter separates them with
            // dashes, which are removed.
            serialNumber = BitConverter.ToString(rawData, serialIndex, SERIAL_BYTES).Replace("-", string.Empty);
            // Serials with this prefix are discarded, which also skips reading the model name.
            if (serialNumber.StartsWith("6E64"))
            {
                serialNumber = "";
                return;
            }
            int lengthIndex = SearchModelNameLengthIndex(rawData, serialIndex + SERIAL_BYTES);
            // lengthIndex can equal rawData.Length when the marker ends the data, so it is
            // range-checked before being read; if the name would run past the end, rawModelName
            // stays null.
            if (lengthIndex != -1 && lengthIndex < rawData.Length)
            {
                byte length = rawData[lengthIndex];
                if (rawData.Length >= (lengthIndex + length + 1)) 
                    rawModelName = UTF8Encoding.UTF8.GetString(rawData, lengthIndex + 1, length);
            }
        }

        private int SearchModelNameLengthIndex(byte[] rawData, int startIndex)
        {
            // The condition i + 4 < Length keeps all five compared bytes in range; the result is
            // the index just past the marker, where the name's length byte is expected.
            for (int i = startIndex; i + 4 < rawData.Length; ++i)
            {
                if (rawData[i] == 0x08 && rawData[i + 1] == 0x02 && rawData[i + 2] == 0x65 && rawData[i + 3] == 0x6E && rawData[i + 4] == 0x09)
                    return i + 5;
            }
            return -1;
        }
        public string GetModelName()
        {
            return Name;
        }
    }
}
