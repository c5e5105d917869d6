// Stand-in for the Google.Cloud.Firestore package, which no registry here serves:
// a document's id and fields, as ClsAccount.LoadDocument reads them.
using System.Collections.Generic;

namespace Google.Cloud.Firestore {
    public class DocumentSnapshot {
        //------------------
        private readonly IDictionary<string, object> _fields;
        //------------------
        public DocumentSnapshot(string id, IDictionary<string, object> fields) {
            Id = id;
            _fields = fields;
        }
        //------------------
        public string Id {
            get;
        }
        //------------------
        public T GetValue<T>(string field) {
            // Plain cast; Firestore's GetValue converts to T.
            return (T) _fields[ field ];
        }
    }
}
