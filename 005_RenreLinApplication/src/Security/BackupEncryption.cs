using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RenreLin.Application.Security
{
    /// <summary>
    /// Tiện ích mã hóa/giải mã stream-native, siêu nhẹ cho bản sao lưu VHDoc.
    /// Sử dụng thuật toán AES-GCM (AEAD) với quy trình Chunked (khối 1MB một),
    /// tránh hoàn toàn việc nạp toàn bộ tệp vào bộ nhớ RAM (OOM Safety).
    /// </summary>
    public static class BackupEncryption
    {
        /// <summary>
        /// Định danh Magic Header "VHSOLENC" (8 byte) nhận diện tệp sao lưu mã hóa VHDoc.
        /// </summary>
        public static readonly byte[] MagicHeader = Encoding.ASCII.GetBytes("VHSOLENC");

        /// <summary>Phiên bản định dạng mã hóa hiện tại: v1.</summary>
        public const byte FormatVersion = 1;

        /// <summary>Kích thước salt: 16 byte.</summary>
        public const int SaltSizeBytes = 16;

        /// <summary>Kích thước nonce: 12 byte (chuẩn AES-GCM).</summary>
        public const int NonceSizeBytes = 12;

        /// <summary>Kích thước authentication tag: 16 byte (128-bit).</summary>
        public const int TagSizeBytes = 16;

        /// <summary>Khóa AES-256: 32 byte.</summary>
        public const int KeySizeBytes = 32;

        /// <summary>Số vòng lặp PBKDF2-SHA256: 100,000 vòng.</summary>
        public const int Pbkdf2Iterations = 100_000;

        /// <summary>Kích thước khối mã hóa mặc định: 1MB.</summary>
        public const int DefaultChunkSizeBytes = 1024 * 1024;

        /// <summary>
        /// Kiểm tra nhanh xem một tệp tin có phải là tệp sao lưu mã hóa VHDoc hay không.
        /// </summary>
        public static bool IsEncrypted(string filePath)
        {
            // A blank path or a missing file reports false rather than throwing.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            try
            {
                // Any error while opening or reading, such as the file being locked or access
                // being denied, is reported as not encrypted.
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                return IsEncrypted(fs);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Kiểm tra một luồng dữ liệu có phải là tệp sao lưu mã hóa hay không (đọc Magic Header).
        /// </summary>
        public static bool IsEncrypted(Stream stream)
        {
            if (!stream.CanRead)
            {
                return false;
            }

            // The position is restored afterwards so the caller can read from where it started. A
            // non-seekable stream loses the bytes read here.
            long oldPos = stream.CanSeek ? stream.Position : 0;
            try
            {
                Span<byte> header = stackalloc byte[MagicHeader.Length];
                // A single Read may return fewer bytes than asked for, and a short read reports
                // false.
                int read = stream.Read(header);
                if (read < MagicHeader.Length)
                {
                    return false;
                }

                return header.SequenceEqual(MagicHeader);
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = oldPos;
                }
            }
        }

        /// <summary>
        /// Mã hóa một tệp tin theo phương thức stream-native, khối giống khối (chunked).
        /// </summary>
        public static async Task EncryptFileAsync(
            string sourceFilePath, 
            string destinationFilePath, 
            string password, 
            CancellationToken ct = default)
        {
            // The check runs before any file is opened, so an empty password never creates or
            // truncates the destination.
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Mật khẩu mã hóa không được để trống.", nameof(password));
            }

            using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var destStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            await EncryptStreamAsync(sourceStream, destStream, password, ct);
        }

        /// <summary>
        /// Mã hóa luồng dữ liệu stream-native, khối giống khối (chunked) hoàn toàn an toàn với RAM.
        /// </summary>
        public static async Task EncryptStreamAsync(
            Stream sourceStream, 
            Stream destinationStream, 
            string password, 
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Mật khẩu mã hóa không được để trống.", nameof(password));
            }

            // Sinh salt ngẫu nhiên
            byte[] salt = new byte[SaltSizeBytes];
            RandomNumberGenerator.Fill(salt);

            // Dẫn xuất khóa AES-256 từ mật khẩu và salt qua PBKDF2-SHA256
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                password: Encoding.UTF8.GetBytes(password),
                salt: salt,
                iterations: Pbkdf2Iterations,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: KeySizeBytes);

            // 1. Ghi Header mã hóa (Magic, Version, Salt, Chunk Size)
            await destinationStream.WriteAsync(MagicHeader, ct);
            // Layout is magic(8), version(1), salt(16) and chunk size(4), which is 29 header
            // bytes. Then come the chunks, then a 4-byte zero terminator.
            destinationStream.WriteByte(FormatVersion);
            await destinationStream.WriteAsync(salt, ct);
            
            // Lưu lại kích thước khối cấu hình để giải mã tự tin trên mọi thiết bị
            byte[] chunkSizeBytes = BitConverter.GetBytes(DefaultChunkSizeBytes);
            // BitConverter writes in the machine's byte order, and DecryptStreamAsync reads the
            // header chunk size and chunk lengths the same way.
            await destinationStream.WriteAsync(chunkSizeBytes, ct);

            // 2. Thực hiện mã hóa Chunked stream-native
            using var aesGcm = new AesGcm(key, TagSizeBytes);
            
            // Buffers are reused for every chunk. GCM ciphertext has the same length as its
            // plaintext.
            byte[] plainBuffer = new byte[DefaultChunkSizeBytes];
            byte[] cipherBuffer = new byte[DefaultChunkSizeBytes];
            byte[] nonce = new byte[NonceSizeBytes];
            byte[] tag = new byte[TagSizeBytes];
            
            // The AAD binds the chunk index and length into each tag, so reordered or resized
            // chunks fail authentication.
            byte[] aad = new byte[8];
            uint chunkIndex = 0;

            int bytesRead;
            // ReadAsync may return less than a full buffer, so chunks can be shorter than
            // DefaultChunkSizeBytes. Each chunk records its own length. An empty source produces
            // only the header and the terminator.
            while ((bytesRead = await sourceStream.ReadAsync(plainBuffer, 0, plainBuffer.Length, ct)) > 0)
            {
                ct.ThrowIfCancellationRequested();

                // Sinh nonce ngẫu nhiên 96-bit cho mỗi khối
                RandomNumberGenerator.Fill(nonce);

                // Xây dựng AAD: ChunkIndex (4 bytes) + OriginalChunkSize (4 bytes)
                BinaryPrimitives.WriteUInt32LittleEndian(aad.AsSpan(0, 4), chunkIndex++);
                // Each chunk costs 32 extra bytes (4 + 12 + 16). A 2.5 MB source read in full
                // chunks becomes 3 chunks: 29 + 3×32 + 4 = 129 bytes over the plaintext size.
                BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(4, 4), bytesRead);

                // Mã hóa khối
                aesGcm.Encrypt(
                    nonce: nonce.AsSpan(),
                    plaintext: plainBuffer.AsSpan(0, bytesRead),
                    ciphertext: cipherBuffer.AsSpan(0, bytesRead),
                    tag: tag.AsSpan(),
                    associatedData: aad.AsSpan());

                // Ghi cấu trúc khối: Size(4) + Nonce(12) + Tag(16) + Ciphertext
                await destinationStream.WriteAsync(BitConverter.GetBytes(bytesRead), ct);
                await destinationStream.WriteAsync(nonce, ct);
                await destinationStream.WriteAsync(tag, ct);
                await destinationStream.WriteAsync(cipherBuffer.AsMemory(0, bytesRead), ct);
            }

            // 3. Ghi khối kết thúc (Size = 0)
            await destinationStream.WriteAsync(BitConverter.GetBytes(0), ct);
            await destinationStream.FlushAsync(ct);
        }

        /// <summary>
        /// Giải mã một tệp tin theo phương thức stream-native.
        /// </summary>
        public static async Task DecryptFileAsync(
            string sourceFilePath, 
            string destinationFilePath, 
            string password, 
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Mật khẩu giải mã không được để trống.", nameof(password));
            }

            using var sourceStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var destStream = new FileStream(destinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None);

            await DecryptStreamAsync(sourceStream, destStream, password, ct);
        }

        /// <summary>
        /// Giải mã luồng dữ liệu stream-native (chunk-by-chunk).
        /// </summary>
        public static async Task DecryptStreamAsync(
            Stream sourceStream, 
            Stream destinationStream, 
            string password, 
            CancellationToken ct = default)
        {
            if (string.IsNullOrEmpty(password))
            {
                throw new ArgumentException("Mật khẩu giải mã không được để trống.", nameof(password));
            }

            // 1. Đọc Header mã hóa
            byte[] magic = new byte[MagicHeader.Length];
            // Magic and version are checked before PBKDF2, so a file in the wrong format fails
            // without paying the key-derivation cost.
            if (await ReadExactAsync(sourceStream, magic, ct) < MagicHeader.Length || !magic.AsSpan().SequenceEqual(MagicHeader))
            {
                throw new InvalidDataException("Tệp tin không phải là định dạng sao lưu mã hóa hợp lệ của VHDoc.");
            }

            // ReadByte returns -1 at end of stream, and that value also fails this check.
            int versionRead = sourceStream.ReadByte();
            if (versionRead != FormatVersion)
            {
                throw new NotSupportedException($"Phiên bản mã hóa {versionRead} không được hỗ trợ (chỉ hỗ trợ phiên bản {FormatVersion}).");
            }

            byte[] salt = new byte[SaltSizeBytes];
            await ReadExactOrThrowAsync(sourceStream, salt, ct, "Không thể đọc salt từ tệp sao lưu.");

            byte[] chunkSizeBuffer = new byte[4];
            await ReadExactOrThrowAsync(sourceStream, chunkSizeBuffer, ct, "Không thể đọc chunk size từ tệp sao lưu.");
            int configuredChunkSize = BitConverter.ToInt32(chunkSizeBuffer, 0);

            // Kiểm tra tính hợp lệ của ChunkSize đọc từ file (phục hồi dữ liệu rủi ro)
            if (configuredChunkSize <= 0 || configuredChunkSize > 64 * 1024 * 1024)
            {
                // The 64 MiB ceiling caps the two buffers allocated below at 128 MiB, whatever the
                // header holds.
                throw new InvalidDataException("Kích thước khối mã hóa không hợp lệ.");
            }

            // Dẫn xuất khóa AES-256 từ mật khẩu và salt
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                password: Encoding.UTF8.GetBytes(password),
                salt: salt,
                iterations: Pbkdf2Iterations,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: KeySizeBytes);

            // 2. Đọc và giải mã từng khối
            using var aesGcm = new AesGcm(key, TagSizeBytes);

            byte[] lengthBuffer = new byte[4];
            byte[] nonce = new byte[NonceSizeBytes];
            byte[] tag = new byte[TagSizeBytes];
            // Buffers are sized from the header, not from DefaultChunkSizeBytes, so any chunk size
            // within the accepted range can be read.
            byte[] cipherBuffer = new byte[configuredChunkSize];
            byte[] plainBuffer = new byte[configuredChunkSize];

            byte[] aad = new byte[8];
            uint chunkIndex = 0;

            bool hasEndMarker = false;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // Đọc kích thước khối mã hóa
                int bytesRead = await sourceStream.ReadAsync(lengthBuffer, 0, 4, ct);
                // End of stream before the zero-length terminator means the file was cut short.
                if (bytesRead == 0)
                {
                    throw new InvalidDataException("Dữ liệu tệp sao lưu bị cắt ngắn bất thường (thiếu khối kết thúc hợp lệ).");
                }
                // The length comes from one ReadAsync call, and a short result is treated as
                // truncation.
                if (bytesRead < 4)
                {
                    throw new InvalidDataException("Dữ liệu tệp sao lưu bị cắt ngắn bất thường.");
                }

                int chunkLength = BitConverter.ToInt32(lengthBuffer, 0);
                if (chunkLength == 0)
                {
                    hasEndMarker = true;
                    break; // Kết thúc stream
                }

                // A length above the header chunk size is rejected before reading, which keeps the
                // buffer slices in bounds.
                if (chunkLength < 0 || chunkLength > configuredChunkSize)
                {
                    throw new InvalidDataException($"Kích thước khối {chunkLength} không hợp lệ.");
                }

                // Đọc Nonce và Tag
                await ReadExactOrThrowAsync(sourceStream, nonce, ct, "Không thể đọc Nonce từ khối dữ liệu.");
                await ReadExactOrThrowAsync(sourceStream, tag, ct, "Không thể đọc Authentication Tag từ khối dữ liệu.");

                // Đọc Ciphertext
                int cipherRead = await ReadExactAsync(sourceStream, cipherBuffer.AsMemory(0, chunkLength), ct);
                if (cipherRead < chunkLength)
                {
                    throw new InvalidDataException("Không thể đọc đủ dữ liệu khối mã hóa.");
                }

                // Xây dựng AAD chuẩn xác để xác thực tính nguyên vẹn của khối và thứ tự
                BinaryPrimitives.WriteUInt32LittleEndian(aad.AsSpan(0, 4), chunkIndex++);
                // This must match the encryption AAD exactly. The index starts at 0 and rises once
                // per data chunk; the terminator does not advance it.
                BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(4, 4), chunkLength);

                // Giải mã và xác thực
                try
                {
                    // A wrong password and altered data both fail the same tag check, so they
                    // cannot be told apart.
                    aesGcm.Decrypt(
                        nonce: nonce.AsSpan(),
                        ciphertext: cipherBuffer.AsSpan(0, chunkLength),
                        tag: tag.AsSpan(),
                        plaintext: plainBuffer.AsSpan(0, chunkLength),
                        associatedData: aad.AsSpan());
                }
                catch (CryptographicException)
                {
                    // Chunks decrypted before this one have already been written, so the
                    // destination can hold partial output when this throws.
                    throw new CryptographicException("Giải mã thất bại: Mật khẩu không chính xác hoặc dữ liệu bản sao lưu đã bị giả mạo / hư hại.");
                }

                // Ghi khối giải mã vào đích
                await destinationStream.WriteAsync(plainBuffer.AsMemory(0, chunkLength), ct);
            }

            if (!hasEndMarker)
            {
                throw new InvalidDataException("Dữ liệu tệp sao lưu không hoàn chỉnh.");
            }

            await destinationStream.FlushAsync(ct);
        }

        /// <summary>
        /// Loops because one read can return fewer bytes than requested. The result is shorter than
        /// the buffer only at end of stream.
        /// </summary>
        private static async Task<int> ReadExactAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
        {
            int totalRead = 0;
            while (totalRead < buffer.Length)
            {
                int read = await stream.ReadAsync(buffer.Slice(totalRead), ct);
                // A zero-byte read means end of stream. Stopping here prevents an endless loop.
                if (read == 0) break;
                totalRead += read;
            }
            return totalRead;
        }

        private static async Task ReadExactOrThrowAsync(Stream stream, byte[] buffer, CancellationToken ct, string errorMessage)
        {
            int read = await ReadExactAsync(stream, buffer, ct);
            if (read < buffer.Length)
            {
                throw new InvalidDataException(errorMessage);
            }
        }
    }
}
