-- Deletes the batches whose ExpiryDate has passed, with their items, contents and common
-- attachments; the caller replaces the three at-signs with the current time as a quoted literal.
DELETE FROM "dbo"."MessageContents" WHERE "MessageItem_MessageItemId" IN
    (SELECT "MessageItemId" FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" IN
        (SELECT "MessageBatchId" FROM "dbo"."MessageBatches" WHERE "ExpiryDate" < @@@));
DELETE FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" IN
    (SELECT "MessageBatchId" FROM "dbo"."MessageBatches" WHERE "ExpiryDate" < @@@);
DELETE FROM "dbo"."MessageBatchContents" WHERE "MessageBatch_MessageBatchId" IN
    (SELECT "MessageBatchId" FROM "dbo"."MessageBatches" WHERE "ExpiryDate" < @@@);
DELETE FROM "dbo"."MessageBatches" WHERE "ExpiryDate" < @@@;
