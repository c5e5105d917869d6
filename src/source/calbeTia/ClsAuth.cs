/*
 * Points Google client libraries at a service-account key file under config in the current
 * directory, using the GOOGLE_APPLICATION_CREDENTIALS environment variable. SetIds records the
 * worker and server ids for this process, together with a fresh GUID and the operating-system
 * process id.
 */
using Google.Apis.Auth.OAuth2;
using Google.Cloud.Firestore;
using Grpc.Auth;
using Grpc.Core;
using System;
using System.IO;

namespace calbeTia {
    public class ClsAuth {
        //---------------------------------------
        public string workerId { get; set; }
        //---------------------------------------
        public string serverId { get; set; }
        //---------------------------------------
        public string UUID { get; set; }
        //---------------------------------------
        public int processId { get; set; }
        //------------------------------
        public void GoogleCredential() {
            // 設定 google 認證
            string credentialPath = Path.Combine( Environment.CurrentDirectory, @"config", @"d0x-Key.json" );
            // Application Default Credentials read this variable when a Google client resolves
            // credentials, so it must be set before any Firestore or Pub/Sub client is created.
            Environment.SetEnvironmentVariable( "GOOGLE_APPLICATION_CREDENTIALS", credentialPath );
        }
        public void SetIds(string workerId, string serverId) {
            this.workerId = workerId;
            this.serverId = serverId;
            // Each call generates a new GUID, so calling SetIds again gives the process a
            // different UUID.
            this.UUID = Guid.NewGuid().ToString();
            this.processId = System.Diagnostics.Process.GetCurrentProcess().Id;
        }
    }
}
