/*
 * Describes one queued notice with its retry count and schedule. ToString leaves out the title,
 * text and destination.
 */
namespace SELVOBEX.POS.Infrastructure.Delivery;

public sealed record ServiceDeliveryJob(
    string Channel,string Title,string Text,int Attempts=0,DateTime? NextUtc=null,Guid? AuthorId=null,
    string? DestinationHash=null,string? Purpose=null)
{
    public override string ToString()=>$"ServiceDeliveryJob(Channel={Channel},Attempts={Attempts},body=redacted)";
}
