namespace RenreLin.Application.Services;
