using System;

namespace RenreLin.Shared.DTOs
{
    /// <summary>
    /// DTO tiếp nhận dữ liệu đăng ký metadata lưu trữ điện tử từng mục văn bản (Item-level).
    /// Mục 3.4, Phần III, Thông tư 09/2025/TT-BNV.
    /// </summary>
    public record RegisterArchivalMetadataRequest
    {
        /// <summary>
        /// Left unset, this is Guid.Empty and DocDate is DateTime.MinValue, since neither has an
        /// initializer.
        /// </summary>
        public Guid DocumentId { get; init; } // ID tham chiếu bảng Documents gốc

        public string ArchivalIdentifier { get; init; } = string.Empty; // Số định danh hồ sơ đơn vị hình thành

        public string FileCatalogNumber { get; init; } = string.Empty; // Số mục lục hồ sơ, tài liệu

        public int ItemOrdinal { get; init; } = 1; // Số thứ tự mục văn bản

        // --- Nhóm thông tin tác nghiệp chi tiết công văn/quyết định ---
        public string OrganCode { get; init; } = string.Empty; // 3.4.4. Mã định danh cơ quan

        public string OrganName { get; init; } = string.Empty; // 3.4.5. Tên cơ quan

        public string DocType { get; init; } = string.Empty; // 3.4.10. Loại tài liệu theo từng loại mẫu văn bản

        public string DocCode { get; init; } = string.Empty; // 3.4.11. Mã hiệu văn bản

        public DateTime DocDate { get; init; } // 3.4.12. Ngày, tháng, năm ban hành tài liệu

        public string SubjectHeading { get; init; } = string.Empty; // 3.4.13. Tiêu đề/trích yếu nội dung tài liệu

        // --- Nhóm thông tin lưu trữ, mật mã lưu trữ và tình trạng bảo quản ---
        public int PageCount { get; init; } // 3.4.16. Số trang tài liệu

        public int StorageDuration { get; init; } = 1; // 3.4.17. Thời hạn bảo quản (1: Vĩnh viễn, 2: Có thời hạn)

        /// <summary>
        /// Null by default, which fits the default StorageDuration of 1, where no year count
        /// applies.
        /// </summary>
        public int? RetentionYears { get; init; } // 3.4.18. Số năm bảo quản nếu có thời hạn

        public int SecurityLevel { get; init; } = 2; // 3.4.19. Mật mã lưu trữ (1: Bí mật, 2: Công khai, 3: Chia sẻ nội bộ, 4: Chia sẻ giữa hai tổ chức)

        public string FormatName { get; init; } = "PDF/A-1b"; // 3.4.21. Tên dạng thức lưu trữ của tài liệu số

        public bool IsDigitizedCopy { get; init; } = true; // 3.4.23. Là bản số hóa từ bản giấy hay không

        /// <summary>
        /// Unlike the other strings here, this one has no initializer, so it stays null when the
        /// client omits it.
        /// </summary>
        public string PhysicalCondition { get; init; } // 3.4.28. Tình trạng vật lý tài liệu giấy

        /// <summary>
        /// A SHA-256 digest is 32 bytes; this stays empty when no checksum is supplied.
        /// </summary>
        public string DigitalMasterChecksum { get; init; } = string.Empty; // Chỉ tiêu an toàn số Mã băm SHA-256 của file gốc
    }
}
