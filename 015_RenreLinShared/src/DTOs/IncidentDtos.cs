using System;

namespace RenreLin.Shared.DTOs
{
    // DTO dùng khi cập nhật kết quả báo cáo A05 của Hồ sơ sự cố vi phạm cá nhân
    public record UpdateIncidentRequest
    {
        /// <summary>
        /// If omitted, this is 0 and the three strings below are null, since none has an
        /// initializer.
        /// </summary>
        public int Status { get; init; } // Chuyển sang 3: Đã báo cáo hoặc 4: Giải trình qua cũ
        public string RemediationPlan { get; init; } // Phương án khắc phục, ngăn chặn
        public string A05ReportReference { get; init; } // Số công văn báo cáo gửi Bộ
        public string HandledBy { get; init; } // Người đảm nhiệm xử lý
    }

    // DTO trả về thông tin chi tiết sự cố để hiển thị lên thanh Dashboard
    public record IncidentDto
    {
        public Guid Id { get; init; }
        public string IncidentCode { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public int Severity { get; init; }
        public int Status { get; init; }
        public int AffectedSubjectsCount { get; init; }
        public DateTime DiscoveredAtUtc { get; init; }
        public DateTime A05ReportDeadlineUtc { get; init; }
        public double HoursRemainingToA05 { get; init; }
        public bool IsA05Reported { get; init; }
        /// <summary>
        /// These four are nullable and default to null, unlike the string fields above, which
        /// default to empty.
        /// </summary>
        public DateTime? A05ReportedAtUtc { get; init; }
        public string? A05ReportReference { get; init; }
        public string? RemediationPlan { get; init; }
        public string? HandledBy { get; init; }
    }
}
