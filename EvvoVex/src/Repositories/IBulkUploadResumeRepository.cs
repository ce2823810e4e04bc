/*
 * Async contract that lists a user's bulk-upload resume records and adds or deletes one.
 */
using EvvoVex.Models;

namespace EvvoVex.Repositories;

public interface IBulkUploadResumeRepository
{
    Task<List<BulkUploadResume>> GetBulkUploadResume(long userId);
    Task Add(BulkUploadResume bulkUploadResume);
    Task Delete(BulkUploadResume bulkUploadResume);
}
