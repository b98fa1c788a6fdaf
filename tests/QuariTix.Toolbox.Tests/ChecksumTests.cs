/*
 * These tests check the checksum algorithms against the standard check input "123456789".
 * Catalogued CRCs are compared with their published check values, and CRCs of other widths are
 * built from parameters. Streamed updates must equal a single-shot result, sums and XORs are
 * checked at several widths, the NMEA-style XOR result is checked, and bad parameters and unknown
 * names must be refused.
 */
using System.Text;
using QuariTix.Toolbox.DataIntegrity;
using QuariTix.Toolbox.DataIntegrity.CRC;
using QuariTix.Toolbox.DataIntegrity.StandartChecksum;
using Xunit;

namespace QuariTix.Toolbox.Tests;

public class ChecksumTests
{
    /// <summary>
    /// This is the ASCII input that catalogued CRC check values are given for.
    /// </summary>
    private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

    /// <summary>
    /// "X" gives uppercase hex without padding, which matches the expected strings.
    /// </summary>
    private static string Hex(object value) => ((IFormattable)value).ToString("X", null);

    [Theory]
    [InlineData("CRC-5/USB", "19")]
    [InlineData("CRC-7/MMC", "75")]
    [InlineData("CRC-8/SMBUS", "F4")]
    [InlineData("CRC-12/UMTS", "DAF")]
    [InlineData("CRC-16/IBM-3740", "29B1")]
    [InlineData("CRC-16/MODBUS", "4B37")]
    [InlineData("CRC-32/ISO-HDLC", "CBF43926")]
    [InlineData("CRC-64/ECMA-182", "6C40DF5F0B497347")]
    [InlineData("CRC-64/XZ", "995DC9BBDF1939FA")]
    [InlineData("CRC-82/DARC", "9EA83F625023801FD612")]
    public void CatalogueAlgorithm_GivesPublishedCheckValue(string name, string check)
    {
        Assert.NotNull(ChecksumParametersCatalog.GetParameters(name));
        var algorithm = ChecksumAlgorithmFactory.CreateAlgorithm(name);
        Assert.Equal(name, algorithm.Name);
        Assert.Equal(check, Hex(algorithm.Calculate(Check)));
    }

    [Fact]
    public void Crc_OfNonStandardWidth_FromParameters_StreamsLikeSingleShot()
    {
        // CRC-24/OPENPGP and CRC-10/ATM, built from their parameters.
        var crc24 = ChecksumAlgorithmFactory.CreateAlgorithm<CrcAlgorithm<uint>>(
            new CrcParameters<uint>(24, 0x864CFB, 0xB704CE, 0, false, false), "crc24");
        // The 24-bit result is held in a uint with its top 8 bits zero.
        Assert.Equal(0x21CF02u, crc24.Calculate(Check));
        var crc10 = ChecksumAlgorithmFactory.CreateAlgorithm(new CrcParameters<ushort>(10, 0x233, 0, 0, false, false), "crc10");
        Assert.Equal((ushort)0x199, crc10.Calculate(Check));

        // Feeding the input in two parts, first by offset and count and then as a span, must give
        // the single-shot value.
        crc24.Initialize();
        crc24.Update(Check, 0, 4);
        crc24.Update(Check.AsSpan(4));
        Assert.Equal(0x21CF02u, crc24.GetResult());
    }

    [Fact]
    public void SumAndXor_AtFullWidth_KeepEveryBit()
    {
        var sum8 = ChecksumAlgorithmFactory.CreateAlgorithm(new SumChecksumParameters<byte>(8, 0), "sum8");
        // The bytes '1'..'9' (0x31..0x39) sum to 477 = 0x1DD. Eight bits keep 0xDD, sixteen keep
        // 0x1DD and four keep 0xD.
        Assert.Equal((byte)0xDD, sum8.Calculate(Check));
        var sum16 = ChecksumAlgorithmFactory.CreateAlgorithm(new SumChecksumParameters<ushort>(16, 0), "sum16");
        Assert.Equal((ushort)0x1DD, sum16.Calculate(Check));
        var sum4 = ChecksumAlgorithmFactory.CreateAlgorithm(new SumChecksumParameters<byte>(4, 0), "sum4");
        Assert.Equal((byte)0xD, sum4.Calculate(Check));
        var xor8 = ChecksumAlgorithmFactory.CreateAlgorithm(new XorChecksumParameters<byte>(8, 0), "xor8");
        // XORing 0x31 through 0x39 in turn ends at 0x31.
        Assert.Equal((byte)0x31, xor8.Calculate(Check));

        xor8.Initialize((byte)0);
        foreach (var b in Check) xor8.Update([b]);
        Assert.Equal((byte)0x31, xor8.GetResult());
    }

    [Fact]
    public void NmeaXor_GivesTwoUpperCaseHexCharacters()
    {
        var nmea = ChecksumAlgorithmFactory.CreateAlgorithm(
            new XorChecksumParameters<ushort>(typeof(XorChecksumAlgorithm_U16String), 16, 0x0000), "nmea");
        Assert.IsType<XorChecksumAlgorithm_U16String>(nmea);
        // The XOR over the sentence is 0x19, returned as the two ASCII characters '1' and '9'
        // packed high byte first.
        Assert.Equal((ushort)(('1' << 8) | '9'), nmea.Calculate(Encoding.ASCII.GetBytes("HEHDT,274.07,T")));
    }

    [Fact]
    public void BadWidthOrName_IsRefused()
    {
        // A width of 200 is refused, and so is a width of 2, as are a sum width of 0 and an XOR
        // width of 129.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CrcParameters<byte>(200, 7, 0, 0, false, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => new CrcParameters<byte>(2, 1, 0, 0, false, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => new SumChecksumParameters<byte>(0, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => new XorChecksumParameters<byte>(129, 0));
        Assert.Null(ChecksumParametersCatalog.GetParameters("CRC-NONE"));
        // The catalogue answers an unknown name with null, while the factory throws.
        Assert.Throws<InvalidOperationException>(() => ChecksumAlgorithmFactory.CreateAlgorithm("CRC-NONE"));
    }
}
