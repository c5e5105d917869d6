/*
 * Writes one text object to S3 under the given key, with the local time in front of the message. A
 * later write to the same key replaces the object. Each call creates and disposes its own client.
 */
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.Threading.Tasks;

namespace calbeTia {
    // S3 上的文字檔: 區域, 憑證與端點取自 AWS SDK 的設定, bucket 取自 AWS3_BUCKET
    public class ClsAws3_Text {
        //------------------
        public string key {
            get; set;
        }
        //------------------
        public ClsAws3_Text(string key) {
            this.key = key;
        }
        //------------------
        public async Task WriteWithTimeStamp(string msg) {
            using ( var client = new AmazonS3Client() ) {
                // Turns off the SDK's chunked upload encoding for this request.
                await client.PutObjectAsync( new PutObjectRequest {
                    BucketName = Environment.GetEnvironmentVariable( "AWS3_BUCKET" ),
                    Key = key,
                    ContentBody = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {msg}",
                    UseChunkEncoding = false
                } );
            }
        }
    }
}
