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
}
