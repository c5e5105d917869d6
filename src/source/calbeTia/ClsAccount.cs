/*
 * Holds one trading account's credentials and broker name, filled by LoadDocument from a Firestore
 * document. The document id becomes 會員, and the email, APIKey, Secret and Broker fields are read
 * by name. ClsAgent.DoLogin switches on Broker to pick the exchange.
 */
using Google.Cloud.Firestore;
using System.ComponentModel;

namespace calbeTia {
    public class ClsAccount {
        //------------------
        public string 會員 {
            get; set;
        }
        [Browsable( false )]
        public string email {
            get; set;
        }
        //------------------
        public string APIKey {
            get; set;
        }
        //------------------
        public string Secret {
            get; set;
        }
        //------------------
        public string Broker {
            get; set;
        }
        //------------------
        public void LoadDocument(DocumentSnapshot doc) {
            會員 = doc.Id;
            email = doc.GetValue<string>( "email" );

            APIKey = doc.GetValue<string>( "APIKey" );
            Secret = doc.GetValue<string>( "Secret" );
            Broker = doc.GetValue<string>( "Broker" );
        }

    }
}
