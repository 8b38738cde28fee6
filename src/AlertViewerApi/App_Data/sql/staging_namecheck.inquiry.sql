-- Inquiries of alerts and their questions, updated by AlertCommentWriter.updateInquiry
CREATE TABLE IF NOT EXISTS avapi_inquiry (
    id bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
    status nvarchar(50)
);
CREATE TABLE IF NOT EXISTS avapi_inquiry_questions (
    inquiry_id bigint NOT NULL,
    text nvarchar(4000),
    doc_id nvarchar(200),
    doc_name nvarchar(400),
    doc_path nvarchar(400)
);
