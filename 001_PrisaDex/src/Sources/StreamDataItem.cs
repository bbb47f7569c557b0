using System;
using System.ComponentModel;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Sources
{
    /// <summary>
    /// Describes one streamed data item on one channel and decodes its values from text responses
    /// or from a binary buffer.
    /// </summary>
    public class StreamDataItem
    {
        /// <summary>
        /// Constructor for the StreamDataItem
        /// </summary>
        /// <param name="dataItem">The name of the requested dataItem</param>
        /// <param name="channel">The channel number</param>
        public StreamDataItem(string dataItem, ushort channel)
        {
            this.Channel = channel;
            this.DataItem = dataItem;

            // Type, data type and byte size all come from the item name, so an unknown name fails
            // here when the object is built.
            this.DataItemType = M81DataItems.LookupType(dataItem);
            this.DataItemDataType = M81DataItems.LookupDataType(this.DataItemType);
            // NumberOfBytes sets how far the binary decoder advances, so it must match the width
            // the BitConverter call reads.
            this.NumberOfBytes = M81DataItems.LookupSize(this.DataItemType);
            this.ColumnName = this.BuildColumnName();
        }

        public ushort Channel { get; }
        public string DataItem { get; }
        public Type DataItemType { get; }
        public DataType DataItemDataType { get; }
        public int NumberOfBytes { get; }

        public string ColumnName { get; set; }

        public string Caption { get; set; }

        /// <summary>
        /// Converts the given string into the provided Type
        /// </summary>
        /// <param name="value">The value being converted</param>
        public object ToType(string value)
        {
            // Bools are compared against "0" and "OFF" because SCPI cleanup can render values differently;
            // any other text becomes true.
            object returnValue;
            // Scpi clean up logic is strict.  0 values get swapped to "OFF"
            // This changes the conversion method for double to xxx value
            if (this.DataItemType == typeof(bool))
                returnValue = value != "0" && value != "OFF";
            else if (this.DataItemType == typeof(double))
                returnValue = value.ScpiConvert<double>();
            else
                returnValue = TypeDescriptor.GetConverter(this.DataItemType).ConvertFromInvariantString(value);

            return returnValue;
        }

        /// <summary>
        /// Converts the bytes starting with the given offset into a value of the given type
        /// </summary>
        /// <param name="buffer">Byte buffer</param>
        /// <param name="offset">Index of the first byte to read</param>
        public object ToType(byte[] buffer, ref int offset)
        {
            object returnValue;

            // Only double, bool and float can be decoded from binary; other item types throw, and
            // the offset is left unchanged when they do.
            if (this.DataItemType == typeof(double))
                returnValue = BitConverter.ToDouble(buffer, offset);
            else if (this.DataItemType == typeof(bool))
                returnValue = BitConverter.ToBoolean(buffer, offset);
            else if (this.DataItemType == typeof(float))
                returnValue = BitConverter.ToSingle(buffer, offset);
            else
                throw new InvalidOperationException("Data type not implemented");

            // The offset advances by the looked-up size, not by the width actually read; for
            // example a double advances 8 so the next item starts right after it.
            offset += this.NumberOfBytes;
            return returnValue;
        }

        /// <summary>
        /// Built from the first letter of the item name, upper-cased, followed by the channel
        /// number and the friendly name; an empty item name throws.
        /// </summary>
        private string BuildColumnName() =>
            $"{this.DataItem[0].ToString().ToUpper()}{this.Channel} {M81DataItems.LookupFriendlyName(this.DataItem)}";
    }
}
