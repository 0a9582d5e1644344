/*
 * Declares the email template operations: list templates, tokens and types, delete one, and create
 * or update one. Each returns a string and takes the user and locale ids first, and the
 * Nullable<int> parameters accept null.
 */
using System;
using AppMsg;
using ApiMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IEmailTemplateDbContext
    {
        string GetEmailTemplates(int userId, int localeId, string listIds, Nullable<int> templateTypeId, Nullable<int> ownerCompanyId, AppMsg.ListPropertyLevels listPropertyLevel, Nullable<int> filterLocaleId);
        string GetEmailTemplateTokens(int userId, int localeId, Nullable<int> templateTypeId);
        string GetEmailTemplateTypes(int userId, int localeId, string listIds, AppMsg.ListPropertyLevels listPropertyLevel, Nullable<int> filterLocaleId);
        string DeleteEmailTemplate(int userId, int localeId, int templateId);
        string CreateUpdateEmailTemplate(int userId, int localeId, EmailTemplateInfo emailTemplateInfoRequest);
    }
}
