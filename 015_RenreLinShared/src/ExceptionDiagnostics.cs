namespace RenreLin.Shared;

// Giải thích lỗi đủ chỗ để tìm nguyên nhân gốc.
//
// Trước đây nhiều nơi chỉ dùng exception.Message, nhưng thông điệp ở ngoài cùng
// rất chung chung: EF Core "An error occurred while updating the entries" không
// cho biết lệnh nào lỗi, còn nguyên nhân cụ thể nằm trong InnerException (SQLite
// "file is encrypted or is not a database", "no such column", "database disk
// image is malformed"…). Người dùng và người hỗ trợ đều không phân biệt được
// một bug với DB hỏng/nhầm file, nên chỉ dám cho khởi động lại.
public static class ExceptionDiagnostics
{
    // Thông điệp của lớp trong cùng — lớp thật sự có ý nghĩa (ví dụ lỗi của
    // SQLite) nếu có; ngược lại lấy lớp ngoài cùng.
    public static string GetInnermostMessage(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        Exception current = exception;
        while (current.InnerException is not null)
        {
            current = current.InnerException;
        }

        // Falls back to the outermost message when the innermost one is empty or whitespace, so
        // the result is never blank just because the deepest exception had no text.
        return string.IsNullOrWhiteSpace(current.Message) ? exception.Message : current.Message;
    }

    // Mô tả đầy đủ: lần lượt các lớp exception ("gọn vỏ lộ ruột") rồi StackTrace.
    // EF Core đôi khi lồng InnerException ba bốn lớp; mất một lớp là mất đúng cái
    // câu "file is encrypted..." mà tất cả chúng ta cần.
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var builder = new System.Text.StringBuilder();
        // The first line holds only the outermost exception, stamped with local time; the inner
        // layers follow as indented lines.
        builder.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {exception.GetType().FullName}: {exception.Message}");

        Exception? inner = exception.InnerException;
        // Depth starts at 1 for the first InnerException, so two nested causes print as layer 1
        // and layer 2.
        int depth = 1;
        while (inner is not null)
        {
            builder.AppendLine($"  └─ lớp {depth} ({inner.GetType().FullName}): {inner.Message}");
            inner = inner.InnerException;
            depth++;
        }

        builder.AppendLine("--- StackTrace ---");
        // exception.ToString() repeats the inner messages, but it also carries the stack traces of
        // every layer.
        builder.AppendLine(exception.ToString());
        return builder.ToString();
    }

    // Ghi vào logs\error-yyyyMMdd.log trong thư mục dữ liệu.
    // Không bao giờ ném ngược: chẩn đoán không được làm hỏng đúng thao tác đang
    // lỗi (ghi file có thể cũng đang lỗi vì chính cái lỗi đó).
    public static void Log(string category, Exception exception, string? extraContext = null)
    {
        ArgumentNullException.ThrowIfNull(exception);

        try
        {
            string logsRoot = AppPaths.LogsRoot;
            Directory.CreateDirectory(logsRoot);
            // One file per local day, opened in append mode, so all failures from the same day end
            // up in the same file.
            string file = Path.Combine(logsRoot, $"error-{DateTime.Now:yyyyMMdd}.log");

            var builder = new System.Text.StringBuilder();
            builder.AppendLine("========================================");
            builder.AppendLine($"Nhãn: {category}");
            if (!string.IsNullOrWhiteSpace(extraContext))
            {
                builder.AppendLine($"Ngữ cảnh: {extraContext}");
            }
            builder.Append(Describe(exception));
            File.AppendAllText(file, builder.ToString());
        }
        catch
        {
            // Không ghi được (thư mục bị khóa, đầy đĩa…) thì thôi — nuốt ở đây là có
            // chủ đích, mô tả lỗi ban đầu vẫn được trả lên nguyên vẹn cho người gọi.
        }
    }
}
