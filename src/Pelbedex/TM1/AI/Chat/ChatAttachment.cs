/*
 * Holds a file the user picked as a name, a path and in-memory bytes, and decides which picked
 * files may join a message. ReadNew checks the picked paths against the attachments already on the
 * message. It skips duplicates and refuses unsupported types, anything past five files, unreadable
 * or empty files, and any file that would push the total past 9 MiB. Each refusal becomes one
 * clause of a single problem sentence. ReadShared reads a whole file into memory, and the size,
 * content type and size text all come from the stored bytes and name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Pelbedex.TM1.AI.Chat.LlmClient;

namespace Pelbedex.TM1.AI.Chat
{
	/// <summary>
	/// A file the user attached to a chat message: task data for a tool to work on.
	///
	/// The bytes travel with the attachment from the moment the user picks the file, so sending
	/// cannot fail because the file moved or this process can no longer open it.
	/// </summary>
	public class ChatAttachment
	{
		/// <summary>The most that travels with one message. A file that would take a message
		/// past this is refused when attached rather than failing at the gateway.</summary>
		public const long MaxTotalBytes = 9L * 1024 * 1024;

		public const int MaxFiles = 5;

		public const string FileDialogFilter = "Excel, CSV or text files (*.xlsx;*.xlsm;*.csv;*.txt)|*.xlsx;*.xlsm;*.csv;*.txt";

		public static readonly string[] SupportedExtensions = new[]
		{
			ChatFileSupport.Xlsx,
			ChatFileSupport.Xlsm,
			ChatFileSupport.Csv,
			ChatFileSupport.Txt
		};

		public string Name { get; private set; }

		public string Path { get; private set; }

		public byte[] Bytes { get; private set; }

		public long Size
		{
			get
			{
				return Bytes.Length;
			}
		}

		public string SizeText
		{
			get
			{
				return FormatSize(Size);
			}
		}

		public string ContentType
		{
			get
			{
				return ContentTypeFor(Name);
			}
		}

		private ChatAttachment(string path, byte[] bytes)
		{
			Path = path;
			// Name is only the file-name part; Path keeps what was passed, which for FromBytes is
			// just the name.
			Name = System.IO.Path.GetFileName(path);
			Bytes = bytes;
		}

		/// <summary>Test seam: an attachment without a file behind it.</summary>
		public static ChatAttachment FromBytes(string name, byte[] bytes)
		{
			return new ChatAttachment(name, bytes ?? new byte[0]);
		}

		public static bool IsSupported(string path)
		{
			// The extension is lower-cased before the lookup; a path with no extension gives an
			// empty string.
			string extension = (System.IO.Path.GetExtension(path ?? string.Empty) ?? string.Empty).ToLowerInvariant();

			return SupportedExtensions.Contains(extension);
		}

		public static string ContentTypeFor(string name)
		{
			string extension = (System.IO.Path.GetExtension(name ?? string.Empty) ?? string.Empty).ToLowerInvariant();

			if (extension == ChatFileSupport.Xlsx)
			{
				return ChatFileSupport.XlsxContentType;
			}

			if (extension == ChatFileSupport.Xlsm)
			{
				return ChatFileSupport.XlsmContentType;
			}

			if (extension == ChatFileSupport.Csv)
			{
				return ChatFileSupport.CsvContentType;
			}

			if (extension == ChatFileSupport.Txt)
			{
				return ChatFileSupport.TxtContentType;
			}

			// Any other extension falls back to the generic binary type.
			return ChatFileSupport.BinaryContentType;
		}

		public static string FormatSize(long bytes)
		{
			if (bytes < 1024)
			{
				return bytes + TermsShared.Bytes;
			}

			if (bytes < 1024 * 1024)
			{
				// For example, 1536 bytes is under 1 MiB, so it shows as 1536 / 1024.0 = 1.5,
				// formatted with the one-decimal pattern and the kibibyte suffix; the invariant
				// culture keeps the decimal point the same whatever the user's locale.
				return (bytes / 1024.0).ToString(TermsShared.OneDecimal, CultureInfo.InvariantCulture) + TermsShared.KibibyteSuffix;
			}

			return (bytes / (1024.0 * 1024)).ToString(TermsShared.OneDecimal, CultureInfo.InvariantCulture) + TermsShared.MebibyteSuffix;
		}

		/// <summary>
		/// Reads the picked paths and keeps those that become attachments, reporting the rest in
		/// one sentence rather than failing the whole pick.
		/// </summary>
		public static List<ChatAttachment> ReadNew(
			IList<ChatAttachment> current, IEnumerable<string> paths, Func<string, byte[]> readFile, out string problem)
		{
			List<ChatAttachment> added = new List<ChatAttachment>();
			List<string> problems = new List<string>();
			// These are the paths already attached, compared case-insensitively. Each accepted
			// path is added as well, so a file picked twice in one go is taken once and the repeat
			// is skipped without a problem.
			HashSet<string> names = new HashSet<string>((current ?? new List<ChatAttachment>()).Select(attachment => attachment.Path), StringComparer.OrdinalIgnoreCase);
			int count = current == null ? 0 : current.Count;
			long totalBytes = current == null ? 0 : current.Sum(attachment => attachment.Size);

			foreach (string path in paths ?? Enumerable.Empty<string>())
			{
				if (string.IsNullOrWhiteSpace(path) || names.Contains(path))
				{
					continue;
				}

				string name = System.IO.Path.GetFileName(path);

				if (!IsSupported(path))
				{
					problems.Add(name + TermsShared.ChatAttachmentNotSupported);

					continue;
				}

				// The count is checked before reading, so files past the limit are never read.
				if (count >= MaxFiles)
				{
					problems.Add(name + TermsShared.ChatAttachmentLimitOpening + MaxFiles + TermsShared.ChatAttachmentLimitClosing);

					continue;
				}

				byte[] bytes;

				try
				{
					bytes = readFile(path);
				}
				catch (Exception exception)
				{
					// A read failure only refuses this file; its exception message, without a
					// trailing period, goes into the sentence.
					problems.Add(name + TermsShared.ChatAttachmentCouldNotRead + exception.Message.TrimEnd('.') + TermsShared.ChatAttachmentCouldNotReadRest);

					continue;
				}

				if (bytes.LongLength == 0)
				{
					problems.Add(name + TermsShared.ChatAttachmentEmpty);

					continue;
				}

				// For example, with 8 MiB already attached, a 2 MiB file would make 10 MiB, which
				// is over the 9 MiB cap, so it is refused. A later 0.5 MiB file in the same pick
				// still fits, because the total only grows when a file is accepted.
				if (totalBytes + bytes.Length > MaxTotalBytes)
				{
					problems.Add(name + TermsShared.ChatAttachmentToLarge + FormatSize(MaxTotalBytes) + TermsShared.ChatAttachmentToLargeRest);

					continue;
				}

				added.Add(new ChatAttachment(path, bytes));
				names.Add(path);
				count++;
				totalBytes += bytes.Length;
			}

			// The result is null when every path was accepted or silently skipped; otherwise it is
			// the clauses joined together and closed with a period.
			problem = problems.Count == 0 ? null : string.Join(TermsShared.ChatAttachmentProblemSeparator, problems) + TermsShared.Period;

			return added;
		}

		public static byte[] ReadShared(string path)
		{
			// Sharing read, write and delete lets the file be read while another process still
			// holds it open for writing.
			using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (MemoryStream buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);

				return buffer.ToArray();
			}
		}
	}
}
