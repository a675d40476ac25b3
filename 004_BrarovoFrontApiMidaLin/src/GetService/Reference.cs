namespace Brarovo.Front.Api.MidaLin.GetService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="urn:cftlpc_points")]
    public enum ItemChoiceType {
        
        [System.Xml.Serialization.XmlEnumAttribute(":barCode")]
        barCode,
        
        [System.Xml.Serialization.XmlEnumAttribute(":cardholder")]
        cardholder,
        
        [System.Xml.Serialization.XmlEnumAttribute(":gcdata")]
        gcdata,
        
        [System.Xml.Serialization.XmlEnumAttribute(":hash")]
        hash,
        
        [System.Xml.Serialization.XmlEnumAttribute(":pan")]
        pan,
        
        [System.Xml.Serialization.XmlEnumAttribute(":phone")]
        phone,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track1")]
        track1,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track2")]
        track2,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track3")]
        track3,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(IncludeInSchema=false, Namespace="urn:cftlpc_points")]
    public enum ItemChoiceType1 {
        
        [System.Xml.Serialization.XmlEnumAttribute(":barCode")]
        barCode,
        
        [System.Xml.Serialization.XmlEnumAttribute(":gcdata")]
        gcdata,
        
        [System.Xml.Serialization.XmlEnumAttribute(":hash")]
        hash,
        
        [System.Xml.Serialization.XmlEnumAttribute(":pan")]
        pan,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track1")]
        track1,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track2")]
        track2,
        
        [System.Xml.Serialization.XmlEnumAttribute(":track3")]
        track3,
    }

    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:cftlpc_points", ConfigurationName="GetService.CFTLoyaltyPCPoints_SoapPortType")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface CFTLoyaltyPCPoints_SoapPortType {
        
        // CODEGEN: Контракт генерации сообщений с именем activate из пространства имен urn:#activate не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#activate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData activate(AuthRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем linkCard из пространства имен urn:#linkCard не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#linkCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData linkCard(LinkRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем replaceCard из пространства имен urn:#replaceCard не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#replaceCard", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData replaceCard(LinkRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем getInfo из пространства имен urn:#getInfo не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#getInfo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData getInfo(TransactionData transaction);
        
        // CODEGEN: Контракт генерации сообщений с именем getInfo2 из пространства имен urn:#getInfo2 не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#getInfo2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData getInfo2(InfoRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем authPoints из пространства имен urn:#authPoints не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#authPoints", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData authPoints(AuthRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем authGift из пространства имен urn:#authGift не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#authGift", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData authGift(AuthRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем reverse из пространства имен urn:#reverse не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#reverse", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="status")]
        ResponseStatus reverse(TransactionData transaction);
        
        // CODEGEN: Контракт генерации сообщений с именем batchLoad из пространства имен urn:#batchLoad не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#batchLoad", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="status")]
        ResponseStatus batchLoad(BatchRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем refund из пространства имен urn:#refund не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#refund", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        RefundResponseData refund(RefundRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем echo из пространства имен urn:#echo не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#echo", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        string echo(string request);
        
        // CODEGEN: Контракт генерации сообщений с именем getAuthToken из пространства имен urn:#getAuthToken не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#getAuthToken", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        TokenResponseData getAuthToken(AuthRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем directPoints из пространства имен urn:#directPoints не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#directPoints", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData directPoints(DirectRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем setCardholder из пространства имен urn:#setCardholder не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#setCardholder", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData setCardholder(CardholderRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем getInfoDeals из пространства имен urn:#getInfoDeals не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#getInfoDeals", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        InfoDealsResponseData getInfoDeals(TransactionData request);
        
        // CODEGEN: Контракт генерации сообщений с именем authDeals из пространства имен urn:#authDeals не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#authDeals", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        AuthResponseData authDeals(AuthDealsRequestData request);
        
        // CODEGEN: Контракт генерации сообщений с именем issueDeal из пространства имен urn:#issueDeal не является оболочкой.
        [System.ServiceModel.OperationContractAttribute(Action="urn:#issueDeal", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true, Style=System.ServiceModel.OperationFormatStyle.Rpc)]
        [return: System.ServiceModel.MessageParameterAttribute(Name="response")]
        IssueDealResponseData issueDeal(IssueDealRequestData request);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class ResponseStatus {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public int code { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string description { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class TransactionData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string partnerId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string location { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string terminal { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public string transactionId { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class AuthRequestData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string partnerId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string location { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string terminal { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public string transactionId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=4)]
        public System.DateTime transactionTime { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=5)]
        public string pan { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=6)]
        public string name { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=7)]
        public string surname { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=8)]
        public string pin { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=9)]
        public string orderNumber { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=10)]
        public decimal amount { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=11)]
        public decimal redemption { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class AuthResponseData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public ResponseStatus status { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string chequeMessage { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class RefundRequestData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string partnerId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string location { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string terminal { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public string transactionId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=4)]
        public string origTransactionId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=5)]
        public string pan { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=6)]
        public decimal amount { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class RefundResponseData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public ResponseStatus status { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string chequeMessage { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.0.30319.34234")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class BatchRequestData {
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=0)]
        public string partnerId { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=1)]
        public string location { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute(Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=2)]
        public string terminal { get; set; }
        
        [System.Xml.Serialization.XmlElementAttribute("transaction", Form=System.Xml.Schema.XmlSchemaForm.Unqualified, Order=3)]
        public AuthRequestData[] transactions { get; set; }
    }
    
    // Operations of the service that this plug-in does not call: their messages carry no members here.
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class LinkRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class InfoRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class TokenResponseData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class DirectRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class CardholderRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class InfoDealsResponseData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class AuthDealsRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class IssueDealRequestData { }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="urn:cftlpc_points")]
    public partial class IssueDealResponseData { }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface CFTLoyaltyPCPoints_SoapPortTypeChannel : CFTLoyaltyPCPoints_SoapPortType, System.ServiceModel.IClientChannel {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class CFTLoyaltyPCPoints_SoapPortTypeClient : System.ServiceModel.ClientBase<CFTLoyaltyPCPoints_SoapPortType>, CFTLoyaltyPCPoints_SoapPortType {
        
        public CFTLoyaltyPCPoints_SoapPortTypeClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public AuthResponseData activate(AuthRequestData request) { return base.Channel.activate(request); }
        
        public AuthResponseData linkCard(LinkRequestData request) { return base.Channel.linkCard(request); }
        
        public AuthResponseData replaceCard(LinkRequestData request) { return base.Channel.replaceCard(request); }
        
        public AuthResponseData getInfo(TransactionData transaction) { return base.Channel.getInfo(transaction); }
        
        public AuthResponseData getInfo2(InfoRequestData request) { return base.Channel.getInfo2(request); }
        
        public AuthResponseData authPoints(AuthRequestData request) { return base.Channel.authPoints(request); }
        
        public AuthResponseData authGift(AuthRequestData request) { return base.Channel.authGift(request); }
        
        public ResponseStatus reverse(TransactionData transaction) { return base.Channel.reverse(transaction); }
        
        public ResponseStatus batchLoad(BatchRequestData request) { return base.Channel.batchLoad(request); }
        
        public RefundResponseData refund(RefundRequestData request) { return base.Channel.refund(request); }
        
        public string echo(string request) { return base.Channel.echo(request); }
        
        public TokenResponseData getAuthToken(AuthRequestData request) { return base.Channel.getAuthToken(request); }
        
        public AuthResponseData directPoints(DirectRequestData request) { return base.Channel.directPoints(request); }
        
        public AuthResponseData setCardholder(CardholderRequestData request) { return base.Channel.setCardholder(request); }
        
        public InfoDealsResponseData getInfoDeals(TransactionData request) { return base.Channel.getInfoDeals(request); }
        
        public AuthResponseData authDeals(AuthDealsRequestData request) { return base.Channel.authDeals(request); }
        
        public IssueDealResponseData issueDeal(IssueDealRequestData request) { return base.Channel.issueDeal(request); }
    }
}
