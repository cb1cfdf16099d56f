/*
 * Builds the label-and-value data for a leave approval mail, with labels translated where
 * possible.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.LeaveRequests;

public record LeaveApprovalMailTemplateViewModel(
  bool? IsApproved,
  string Subject,
  string Title,
  string NameLabel,
  string NameValue,
  string LeaveTypeLabel,
  string LeaveTypeValue,
  string FromLabel,
  string FromValue,
  string ToLabel,
  string ToValue,
  string BeforeUrlMessage,
  string Url,
  string UrlLabel,
  string ReasonLabel,
  string ReasonValue)
{
  /// <summary>
  /// Each label is looked up in the translation's Mapper by a fixed key, such as "from". If there
  /// is no translation or the key is missing, the English default is used.
  /// </summary>
  public static LeaveApprovalMailTemplateViewModel Create(
    Leave? leave,
    string subject,
    string title,
    bool? isApproved,
    string? approverNotes,
    TranslationServices.Translation? translation,
    string username,
    LeaveType? leaveType,
    string url,
    string beforeUrlMessage,
    string urlLabel)
  {
    // When leave or leaveType is null, the matching value is passed as null. Dates are formatted
    // with ToLongDateString, so they follow the current culture.
    return new LeaveApprovalMailTemplateViewModel(
      isApproved,
      subject,
      title,
      translation?.Mapper.GetValueOrDefault("name") ?? "Name",
      username,
      translation?.Mapper.GetValueOrDefault("type") ?? "Type",
      leaveType?.Name,
      translation?.Mapper.GetValueOrDefault("from") ?? "From",
      leave?.From.ToLongDateString(),
      translation?.Mapper.GetValueOrDefault("to") ?? "To",
      leave?.To.ToLongDateString(),
      beforeUrlMessage,
      url,
      urlLabel,
      translation?.Mapper.GetValueOrDefault("reason") ?? "Reason",
      approverNotes);
  }
}
