-- Recounts the items of one batch by status; the caller replaces the three at-signs with the batch id.
UPDATE "dbo"."MessageBatches" SET
    "TransformCount" = (SELECT COUNT(*) FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" = @@@ AND "Status" = 'T'),
    "ReadyCount" = (SELECT COUNT(*) FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" = @@@ AND "Status" = 'R'),
    "PassedCount" = (SELECT COUNT(*) FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" = @@@ AND "Status" = 'P'),
    "FailedCount" = (SELECT COUNT(*) FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" = @@@ AND "Status" = 'F'),
    "CancelledCount" = (SELECT COUNT(*) FROM "dbo"."MessageItems" WHERE "MessageBatch_MessageBatchId" = @@@ AND "Status" = 'X')
WHERE "MessageBatchId" = @@@;
