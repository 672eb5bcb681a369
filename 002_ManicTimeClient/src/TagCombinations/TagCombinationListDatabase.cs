/*
 * Stores tag combination lists as documents in a document database. Each save, and each delete
 * that removes a document, is published to an observer as a before-and-after pair. The constructor
 * registers the mapping: the list id becomes the document id, and the timestamp is computed and
 * never serialized. Metadata read back from the database is written into the transport object.
 * Reads convert documents into immutable lists; a save creates or updates depending on whether the
 * list already carries a timestamp.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.TagCombinations
{
    public class TagCombinationListDatabase : ITagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IObserver<TagCombinationListSaved> _tagCombinationListSavedObserver;

        public TagCombinationListDatabase(
            DocumentDatabase documentDatabase,
            IObserver<TagCombinationListSaved> tagCombinationListSavedObserver)
        {
            _documentDatabase = documentDatabase;
            _tagCombinationListSavedObserver = tagCombinationListSavedObserver;
            // A new document timestamp is the stored one parsed as a RandomSequence, advanced by
            // Next and formatted back to text.
            _documentDatabase
                .Configure<TagCombinationListDto>(
                    DocumentConfiguration.Create<TagCombinationListDto>()
                        .SetDocumentType("TagSourceTagCombinationList")
                        .SetId(c => c.TagCombinationListId, false)
                        .DisableSequence()
                        .SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                        .DoNotSerialize(c => c.Timestamp)
                        .SetUpdateDocumentMetadata((c, dm) =>
                        {
                            // Metadata from the database overrides the id and timestamp held in
                            // the object, so loaded lists carry the stored values. Convert.ToInt32
                            // throws if the document id is not numeric.
                            c.TagCombinationListId = Convert.ToInt32(dm.Id);
                            c.Timestamp = dm.Timestamp;
                            return c;
                        }));
        }

        public async Task<TagCombinationList[]> GetAllTagCombinationListsAsync(CancellationToken cancellationToken)
        {
            // Each document is turned into an immutable list by way of its transport object.
            return (await _documentDatabase
                .GetAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken)
                .ConfigureAwait(false))
                .Select(dto => dto.CreateTagCombinationList())
                .ToArray();
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
        {
            // SingleOrDefault yields null when no document has this id, and throws if more than
            // one does.
            var tagCombinationListDto = (await _documentDatabase
                    .GetAsync<TagCombinationListDto>(DocumentQuery.All.WithIds(tagCombinationListId.ToString()), cancellationToken)
                    .ConfigureAwait(false))
                .SingleOrDefault();

            return tagCombinationListDto?.CreateTagCombinationList();
        }

        public async Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken)
        {
            TagCombinationList existing = null;
            var tagCombinationListDto = TagCombinationListDto.CreateDto(tagCombinationList);

            TagCombinationListDto result;
            // A null timestamp marks a list that was never stored, so it is created. Any other
            // list must already exist and is updated.
            if (tagCombinationList.Timestamp == null)
            {
                result = await _documentDatabase.CreateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // The stored list is loaded first, both to reject updates of a missing list and to
                // report the state before the save in the event.
                existing = await GetTagCombinationListAsync(tagCombinationList.TagCombinationListId, cancellationToken).ConfigureAwait(false);
                if (existing == null)
                {
                    throw new DBConcurrencyException("TagCombination not found");
                }

                result = await _documentDatabase.UpdateAsync(tagCombinationListDto, cancellationToken).ConfigureAwait(false);
            }

            // If the database returns null, both the event and the return value carry null as the
            // list after the save.
            var updatedValue = result?.CreateTagCombinationList();

            // For a create, the list before the save is null.
            _tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, updatedValue));
            return updatedValue;
        }

        public async Task DeleteTagCombinationListAsync(int tagCombinationListId, CancellationToken cancellationToken)
        {
            var existing = await GetTagCombinationListAsync(tagCombinationListId, cancellationToken)
                .ConfigureAwait(false);

            // Deleting an id that is not stored does nothing and publishes nothing.
            if (existing == null)
            {
                return;
            }

            // The query also carries the timestamp just read. The event is sent only when exactly
            // one document was reported deleted.
            var query = DocumentQuery.All.WithIds(tagCombinationListId.ToString()).WithTimestamp(existing.Timestamp.Format());

            if (await _documentDatabase.DeleteAsync<TagCombinationListDto>(query, cancellationToken).ConfigureAwait(false) == 1)
            {
                _tagCombinationListSavedObserver.OnNext(new TagCombinationListSaved(existing, null));
            }
        }
    }

    public class TagCombinationListDto
    {
        public int TagCombinationListId { get; set; }
        public string Timestamp { get; set; }
        public string CacheTimestamp { get; set; }
        public TagCombinationDto[] TagCombinations { get; set; }

        /// <summary>
        /// RandomSequence.Parse turns the text timestamp back into a sequence, and the list
        /// constructor converts each stored combination.
        /// </summary>
        public TagCombinationList CreateTagCombinationList()
        {
            return new TagCombinationList(
                TagCombinationListId,
                CacheTimestamp,
                TagCombinations,
                RandomSequence.Parse(Timestamp));
        }

        /// <summary>
        /// Null input gives null; a list with a null sequence timestamp produces null timestamp
        /// text.
        /// </summary>
        public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
        {
            return tagCombinationList == null
                ? null
                : new TagCombinationListDto
                {
                    TagCombinationListId = tagCombinationList.TagCombinationListId,
                    TagCombinations = tagCombinationList.TagCombinations
                        .Select(TagCombinationDto.CreateDto)
                        .ToArray(),
                    CacheTimestamp = tagCombinationList.CacheTimestamp,
                    Timestamp = tagCombinationList.Timestamp?.Format()
                };
        }
    }
}
