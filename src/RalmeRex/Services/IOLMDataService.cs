/*
 * Declares an asynchronous contract that returns Aspose OLM folders by item kind (mail, contacts,
 * calendar, tasks, notes), each method taking a storage file path.
 */
using Aspose.Email.Storage.Olm;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RalmeRex.Services
{
    public interface IOLMDataService
    {
        Task<IEnumerable<OlmFolder>> GetEmailFoldersAsync(string pstFilePath);
        Task<IEnumerable<OlmFolder>> GetContactFoldersAsync(string pstFilePath);
        Task<IEnumerable<OlmFolder>> GetCalendarFoldersAsync(string pstFilePath);
        Task<IEnumerable<OlmFolder>> GetTaskFoldersAsync(string pstFilePath);
        Task<IEnumerable<OlmFolder>> GetNoteFoldersAsync(string pstFilePath);
    }
}
