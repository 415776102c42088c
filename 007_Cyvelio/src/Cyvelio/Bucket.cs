/*
 * Holds a bucket name and its S3 region as one immutable value that compares equal by content.
 */
namespace Cyvelio
{
    public readonly record struct Bucket(string Bucketname, Amazon.S3.S3Region Region);
}
