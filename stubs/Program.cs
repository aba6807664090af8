// Stand-in locali dei tre servizi esterni di dRBACs.Client, in un'unica app su https://localhost:5101:
// l'IAM (IamStub.cs, alla radice), Dependable RBACs (RbacStub.cs, sotto /rbac) e l'anagrafica
// dipendenti (EmployeeDirectoryStub.cs, sotto /anagrafica). Non sono i servizi reali: servono
// all'esempio e alle prove in locale. I dati stanno in data/.
using Stubs;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.Combine(app.Environment.ContentRootPath, "data");

IamStub.Map(app, app.Configuration.GetSection("Iam"), Path.Combine(data, "iam-users.json"));
RbacStub.Map(app.MapGroup("/rbac"), Path.Combine(data, "rbac.json"));
EmployeeDirectoryStub.Map(app.MapGroup("/anagrafica"), app.Configuration.GetSection("EmployeeDirectory"), Path.Combine(data, "employees.json"));

app.Run();
