/*
 * The other part of LinuxStartCheck: the size of the file open on a descriptor, asked of libc's
 * statx, whose struct statx has one layout on every architecture (x86-64 and arm64 alike), unlike
 * struct stat. Only a regular file gets a size above zero.
 */
using System.Runtime.InteropServices;

namespace UwView.Core.Cli;

public static partial class LinuxStartCheck {
	// With an empty path, statx describes the descriptor itself.
	private const int AtEmptyPath = 0x1000;

	// STATX_TYPE | STATX_SIZE: the two fields read below.
	private const uint StatxTypeAndSize = 0x201;

	/// <summary>
	/// Fills the 256-byte struct statx; 0 on success, -1 on error.
	/// </summary>
	[DllImport("libc")]
	private static unsafe extern int statx(int dirfd, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, byte* buf);

	/// <summary>
	/// The size in bytes of the regular file open on <paramref name="fd"/>; 0 for a directory, FIFO or device,
	/// and -1 when the query fails.
	/// </summary>
	private static unsafe long RegularFileSize(int fd) {
		var buf = stackalloc byte[256];
		if (statx(fd, "", AtEmptyPath, StatxTypeAndSize, buf) != 0 || (*(uint*)buf & StatxTypeAndSize) != StatxTypeAndSize) {
			return -1;
		}
		// stx_mode sits at byte 28 and stx_size at byte 40; S_IFMT 0xF000 is S_IFREG 0x8000 for a regular file.
		return (*(ushort*)(buf + 28) & 0xF000) == 0x8000 ? *(long*)(buf + 40) : 0;
	}
}
