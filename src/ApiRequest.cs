using Newtonsoft.Json;
using System;


namespace SolneNix
{  
    // ApiRequest is superclass of smaller, context specified request classes that should be used by other workflow classes.
    public abstract class ApiRequest
    {
        public string cmd;
        public string token;

        /// <summary>
        /// Declared as the base type, but Json.NET serializes the runtime type, so subclass fields
        /// such as terminal and card_payment_id are sent too.
        /// </summary>
        public ApiRequestArgs args;

        // this attribute tells that even if the api should be disabled for this request, we ignore disabled flag and send this command:
        [JsonIgnore]
        public bool isCritical;
        // should we log this request in terminal's message history
        [JsonIgnore]
        public bool dontLog;
        
        protected ApiRequest()
        {
        }

        public string toJSON()
        {
            // Field names become the JSON keys as written, so renaming a field changes what the
            // server receives. JsonIgnore fields stay local.
            return JsonConvert.SerializeObject(this, formatting: Formatting.Indented);
        }
    }

    // ApiRequestNewPaymentJob creates new job to SolneNix-Site
    public class ApiRequestNewPaymentJob : ApiRequest
    {
        public ApiRequestNewPaymentJob(string token, ApiRequestArgs args)
        {
            // cmd picks the server operation.
            this.cmd = "PosRequestTransaction";
            this.args = args;
            this.token = token;
        }
    }

    // ApiPaymentJobStatusUpdate checks and gets updates for a job from SolneNix-Site
    public class ApiPaymentJobStatusUpdate : ApiRequest
    {
        public ApiPaymentJobStatusUpdate(string token, ApiRequestArgs args)
        {
            this.cmd = "PosGetTransaction";
            this.args = args;
            this.token = token;
        }
    }

    // ApiUpdatePaymentJob updates status of a job to SolneNix-Site
    public class ApiUpdatePaymentJob : ApiRequest
    {
        public ApiUpdatePaymentJob(string token, ApiRequestArgs args)
        {
            // The class name and the command string differ here.
            this.cmd = "PosUpdateTerminalStatus";
            this.args = args;
            this.token = token;
        }
    }

    /// <summary>
    /// ApiUpdateControllerStatus updates the current terminal status to
    /// SolneNix-Site. So that system can track if controller software and/or
    /// terminal is connected.
    /// </summary>
    public class ApiUpdateControllerStatus : ApiRequest
    {
        public ApiUpdateControllerStatus(string token, ApiRequestArgs args)
        {
            this.cmd = "PosUpdateStatus";
            this.args = args;
            this.token = token;
        }
    }

    /// <summary>
    /// Different ApiRequestArgs classes are used to describe the fields in API call. These are sent in the "args" field.
    /// </summary>
    public class ApiRequestArgs
    {
        /// <summary>
        /// The args classes leave this null. ApiConnection fills it right before each send.
        /// </summary>
        public ApiRequestTerminalInfo terminal_info;
    }

    public class ApiRequestTerminalInfo
    {
        // These values go along with each API call and may be used on the server side to adjust API communication to certain
        // client versions, as well as give information about the client.

        public string controller_version_string;
        public int controller_version;
        public string terminal_type;
        public string terminal_model;
        public string controller_type;
        public string platform;
        public string ip;

        /// <summary>
        /// Sets only controller_type and platform. The version, terminal fields and ip keep their
        /// defaults.
        /// </summary>
        public ApiRequestTerminalInfo()
        {
            setTypeAndPlatform();
        }

        public ApiRequestTerminalInfo(Config config)
        {
            setTypeAndPlatform();
            controller_version_string = Globals.CONTROLLER_VERSION;
            controller_version = Globals.CONTROLLER_VERSION_CODE;
            // A TerminalApi other than Verifone or Baxi leaves terminal_type null.
            switch (config.TerminalApi)
            {
                case Config.TerminalAPIType.Verifone:
                    terminal_type = "Verifone";
                    break;
                case Config.TerminalAPIType.Baxi:
                    terminal_type = "Baxi";
                    break;
            }
            terminal_model = config.TerminalModel;
            
            // ip stays null when no public IP is known.
            if (Globals.CLIENT_PUBLIC_IP != null && Globals.CLIENT_PUBLIC_IP.Length > 0)
            {
                // this allows the local controller ip to be overridden by whatever our client program provides
                ip = Globals.CLIENT_PUBLIC_IP;
            }
        }
                
        private void setTypeAndPlatform()
        {
            if (Globals.IS_DESKTOP)
            {
                controller_type = "Desktop";
            }
            else
            {
                controller_type = "Standalone";
            }
            platform = Environment.OSVersion.ToString();
        }
    }

    public class ApiRequestNewPaymentJobArgs : ApiRequestArgs
    {
        public string terminal;
    }

    public class ApiUpdateControllerStatusArgs : ApiRequestArgs
    {
        public string terminal;
        public bool terminal_connected;
        public bool printer_connected;
    }

    /// <summary>
    /// Api request for getting a job from the SolneNix-Site.
    /// </summary>
    public class ApiPaymentJobStatusUpdateArgs : ApiRequestArgs
    {
        /// <summary>
        /// Variable card_payment_id is the primary key from the jobs table, which all the payments create in the database
        /// </summary>
        public int card_payment_id;
    }

    /// <summary>
    /// Api request for updating a job in the SolneNix-Site.
    /// </summary>
    public class ApiUpdatePaymentJobArgs : ApiRequestArgs
    {
        /// <summary>
        /// Variable card_payment_id is the primary key from the jobs table, which all the payments create in the database
        /// </summary>
        public int card_payment_id;
        public string terminal;
        public int status; // SolneNix-Site convention for payment (Job) states.
        public int terminal_status; // Backend code for a payment status shared with the solnenix-site.
        public string terminal_transaction_id;
        public string payee_receipt;
        public string payer_receipt;
        public string card_type;
        public string timestamp;
        public string payment_creation_time;
        public string terminal_version;

        // used when refunding a payment
        public string refund_terminal_transaction_id;
        public string refund_payee_receipt;
        public string refund_payer_receipt;

        /// <summary>
        /// Only the id and terminal are set here. The other strings are serialized as null and the
        /// ints as 0.
        /// </summary>
        public ApiUpdatePaymentJobArgs(string terminal, int paymentDatabaseId)
        {
            this.card_payment_id = paymentDatabaseId;
            this.terminal = terminal;
        }

        /// <summary>
        /// NoChange values are not copied, so terminal_status or status is then sent as 0.
        /// </summary>
        public static ApiUpdatePaymentJobArgs FromTerminalCommandResponse(string terminal, int paymentDatabaseId, VerifoneTerminalOperations.TerminalCommandResponse resp)
        {
            var args = new ApiUpdatePaymentJobArgs(terminal, paymentDatabaseId);
            if(resp.transactionState != Globals.TransactionBackendStatusCodes.NoChange)
            {
                args.terminal_status = (int) resp.transactionState;
            }
            if(resp.state != Globals.Status.NoChange)
            {
                args.status = (int) resp.state;
            }
            return args;
        }
    }
}
