/*
 * Base for payload definition parsers. A derived parser gets a readable stream, either passed in
 * or opened read-only from a path, and turns it into message definitions and a PayloadFormat for a
 * given byte order and protocol configuration. On disposal the derived class first finishes its
 * reading through CompleteReading, and then the stream is closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuariTix.Toolbox.BaseStructures;
using QuariTix.Toolbox.DataPacket.PacketDefinition;
using QuariTix.Toolbox.ParserStructures.MessageStructures;

namespace QuariTix.Toolbox.DataPacket.PayloadDefinition;

public abstract class PayloadDefinitionParser : IDisposable
{
    private bool disposedValue;

    protected abstract bool CanParse(FileInfo fileInfo);
    public abstract PayloadFormat CreatePayloadFormat(ByteOrder _payloadByteOrder, ProtocolConfig protocolConfig);
    public abstract List<MessageDef> GetMessageDefinitions(ByteOrder _payloadByteOrder, ProtocolConfig protocolConfig);
    protected Stream FileStream { get; private set; }
    
    protected abstract void CompleteReading();
    
    public PayloadDefinitionParser(Stream stream)
    {
        FileStream = stream;
    }
    
    /// <summary>
    /// When the file does not exist, this throws ArgumentException before any derived
    /// initialization runs. Otherwise the file is opened for reading, and other readers may share
    /// it.
    /// </summary>
    public PayloadDefinitionParser(string filePath) : this(FilePathToStream(filePath))
    {
    }

    private static PacketDefinitionParser CreateInstance(Type parserType)
    {
        if (!typeof(PacketDefinitionParser).IsAssignableFrom(parserType))
        {
            throw new ArgumentException(
                "Given type is not derived from the PacketDefinitionParser class.", "parserType");
        }

        return (PacketDefinitionParser)Activator.CreateInstance(parserType);
    }

    /// <summary>
    /// Returns the XML parser for any file name without checking it; CanParse tests the extension
    /// separately.
    /// </summary>
    public static PayloadDefinitionParser GetParser(string fileName)
    {
        return new PayloadParserXml(fileName);
    }

    public bool CanParse(string fileName)
    {
        return CanParse(new FileInfo(fileName));
    }

    private static Stream FilePathToStream(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new ArgumentException("Invalid path: File does not exist.", "filePath");
        }
        return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <summary>
    /// The flag makes a repeated call do nothing. CompleteReading runs before the stream is closed,
    /// so a derived reader is shut down while its source is still open.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                CompleteReading();
                FileStream.Close();
            }
            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// It implements IUserFacingException, so exception filters that test for that interface, like the
/// one in ProtocolConfigParserXml.CreateProtocolConfig, let it through unwrapped.
/// </summary>
public class PayloadParserException : Exception, IUserFacingException
{
    public PayloadParserException()
    {
    }
    
    public PayloadParserException(string message) : base(message)
    {
    }
    
    public PayloadParserException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
