using System;

namespace Brarovo.Front.Api.CloudApi.Client
{
	/// <summary>
	/// <para>Метод, обозначенный таким атрибутом,</para>
	/// <para>будет автоматически зарегистрирован <see cref="CloudContext.Register"/></para>
	/// <para>как облачная операция.</para>
	/// <para>Класс с операций должен иметь публичный конструктор без параметров, если не используется фабрика <see cref="ICloudServiceFactory"/>.</para>
	/// <para>CloudApiClient - name for cloud operation URLs, for example:</para>
	/// <para>http://localhost:9998/Transports/CloudApiClient/CloudApiCall?accountKey=...&amp;instanceId=...</para>
	/// </summary>
	/// <example>
	/// <para>public void SomeCloudOperation()</para>
	/// <para>или</para>
	/// <para>public void AnotherCloudOperation(SomeRequest request)</para>
	/// </example>
	public class CloudOperationAttribute : Attribute
	{
	}
}
