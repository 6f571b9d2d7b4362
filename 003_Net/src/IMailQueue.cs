/*
 * Contract for a queue of MailItem objects tied to one TargetDomain, with append, peek, pop,
 * removal and clearing.
 */
using JalvaRia.Net.Queue;

internal interface IMailQueue
{
	void Append(MailItem mailItem);

	void Clear();

	int Count { get; }

	MailItem Peek();

	MailItem Pop();

	void Remove(MailItem mailItem);

	void RemoveAtFirst();

	string TargetDomain { get; set; }
}
