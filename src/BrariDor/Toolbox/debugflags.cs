/*
 * Public static fields, three integer counters and one flag, that any code in the program can read
 * and write.
 */
namespace BrariDor.Toolbox;

public static class debugflags
{
	public static bool isPipewriterawaiting;
	public static int udppacketcount;
	public static int wrongpacketlengthcount;
	public static int wrongpacketbytemovedcount;
}
