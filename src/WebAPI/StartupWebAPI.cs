/*
 * Configures an ASP.NET Core web host for the kernel: ConfigureServices registers identity, JWT
 * authentication, kernel services, controllers and Swagger, and Configure builds the request
 * pipeline and starts the application. Which parts are added depends on the runtime type of the
 * startup instance: implementing IAuthorizeHandler turns on the identity stores, JWT bearer
 * authentication, authorization middleware and Swagger's bearer definition, and implementing
 * IListenerHandler adds the web API listener. The host calls ConfigureServices before Configure,
 * and the plugins manager is available only after Configure stores the injected
 * PluginsManagerWebAPI.
 */
using System;
using System.Collections.Generic;
using Kernel.Core;
using Kernel.Core.Security;
using Kernel.Plugins;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace Kernel.WebAPI
{
    public class StartupWebAPI<TStartup> : Startup<TStartup>, IKernelWebAPI where TStartup : IKernelWebAPI
    {
        /// <summary>
        /// Holds the builder returned by AddMvc at the end of ConfigureServices and stays null
        /// until then.
        /// </summary>
        public IMvcBuilder MvcBuilder { get; protected set; }

        PluginsManagerWebAPI _pluginsManagerWebAPI;
        /// <summary>
        /// Supplies the web API plugins manager to the base class; it is null until Configure
        /// assigns the injected instance.
        /// </summary>
        protected override PluginsManager PluginsManager => _pluginsManagerWebAPI;

        public StartupWebAPI(IConfiguration configuration) : base(configuration) { }

        // This method gets called by the runtime. Use this method to add services to the container.
        public virtual void ConfigureServices(IServiceCollection services)
        {
            ServiceCollection = services;

            // Creo registros necesarios para soportar Authorize (solo si se implementa en el Startup o en el API IAuthorizedHandler)
            if (this is IAuthorizeHandler)
            {
                // Everything in this block is registered only when the concrete startup implements
                // IAuthorizeHandler; otherwise no identity store, user manager or JWT scheme
                // exists.
                services.AddApplicationInsightsTelemetry();

                services.AddScoped<NEUserStore>();
                // Resolving IUserStore creates a fresh NEUserStore each time, separate from the
                // scoped NEUserStore registered just above.
                services.AddTransient<IUserStore<IdentityUser>, NEUserStore>(); // El UserManager de Identity esta preparado para recibir distintos IUserStore con distintos modelos. No estoy usando mas que este. Si en el futuro se pide multi-tenant lo mas probable es que se necesite esto, mas implementaciones de userstore, o bien deshabilitar la api de crear usuarios y crear los usuarios por medio de comandos que inicialicen la bd del tenant DB
                services.AddIdentityCore<IdentityUser>().AddDefaultTokenProviders();

                // Configure Identity
                services.Configure<IdentityOptions>(options =>
                {
                    // Password settings.
                    options.SignIn.RequireConfirmedAccount = false;
                    options.SignIn.RequireConfirmedEmail = false;
                    options.SignIn.RequireConfirmedPhoneNumber = false;
                    options.Password.RequireDigit = false;
                    // Password rules are relaxed so that no digit is needed and a single character
                    // is enough; the remaining password options are left untouched here.
                    options.Password.RequiredLength = 1;
                });

                services.AddAuthentication(x =>
                {
                    x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                    // JWT bearer becomes both the authenticate and the challenge scheme, so
                    // requests to protected endpoints without a valid token get a bearer
                    // challenge.
                    x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
                }).AddJwtBearer(options =>
                {
                    // SaveToken keeps the validated token in the authentication properties so it
                    // can be read later in the same request.
                    options.SaveToken = true;
                    options.RequireHttpsMetadata = false;
                    // A token is accepted when its signature verifies against the UTF-8 bytes of
                    // the JWT:Secret setting and it has not expired; issuer and audience are not
                    // checked, and the one-second ClockSkew leaves almost no tolerance on expiry.
                    // A missing JWT:Secret makes GetBytes throw when these options are first
                    // built.
                    options.TokenValidationParameters = new TokenValidationParameters()
                    {
                        ValidateIssuerSigningKey = true,
                        ValidateIssuer = false,
                        ValidateAudience = false,
                        IssuerSigningKey = new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(Configuration["JWT:Secret"])),
                        ValidateLifetime = true,
                        ClockSkew = TimeSpan.FromSeconds(1)
                    };
                });

                services.AddScoped<NEUserManager>();
            }

            services.AddKernelWebAPIServices<StartupWebAPI<TStartup>>(this);

            // A new Dispatcher is created on every resolution, while Plugins.Services below is
            // shared within a request scope.
            services.AddTransient<Dispatcher>();

            services.AddScoped<Plugins.Services>();

            services.AddControllers();

            services.AddSwaggerGen(c =>
            {
                // The document name "v1" must match the path segment of the Swagger endpoint
                // registered in Configure, or the UI finds no document.
                c.SwaggerDoc("v1", new OpenApiInfo { Title = "Kernel", Version = "v1" });

                // The bearer definition is added only when authorization is enabled, matching the
                // JWT setup above.
                if (this is IAuthorizeHandler)
                {
                    var descSecurityDefinition = "JWT Authorization header usando el esquema Bearer.\r\n\r\nDigite 'Bearer' [espacio] y el token de autorización en el texto de entrada que está a continuación.\r\n\r\nEjemplo: \"Bearer 12345abcdef\"";
                    c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme()
                    {
                        Description = descSecurityDefinition,
                        Name = "Authorization",
                        In = ParameterLocation.Header,
                        Type = SecuritySchemeType.ApiKey,
                        Scheme = "Bearer"
                    });

                    // The requirement points at the "Bearer" definition through its Id and applies
                    // it to every operation with an empty scope list, so Swagger UI sends the
                    // entered header on each call.
                    c.AddSecurityRequirement(new OpenApiSecurityRequirement()
                    {
                        {
                            new OpenApiSecurityScheme {
                                Reference = new OpenApiReference {
                                    Type = ReferenceType.SecurityScheme,
                                    Id = "Bearer"
                                },
                                Scheme = "oauth2",
                                Name = "Bearer",
                                In = ParameterLocation.Header,
                            },
                            new List<string>()
                        }
                    });
                }

            });

            // AddMvc runs after AddControllers, and the builder it returns is kept in MvcBuilder.
            MvcBuilder = services.AddMvc();
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<TStartup> logger, Kernel.API.Services kernelAPI, PluginsManagerWebAPI pluginsManagerWebAPI, IHostApplicationLifetime applicationLifetime)
        {
            // These properties are set first so they are in place before StartApplication is
            // called at the end of this method.
            Logger = logger;
            KernelAPI = kernelAPI;
            ApplicationServices = app.ApplicationServices;

            _pluginsManagerWebAPI = pluginsManagerWebAPI;

            // The exception page and the Swagger JSON and UI are served only in the Development
            // environment.
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
                app.UseSwagger();
                app.UseSwaggerUI(c =>
                {
                    c.SwaggerEndpoint("/swagger/v1/swagger.json", "Kernel v1");
                });
            }

            // Plain HTTP requests are redirected to HTTPS before static files or routing run.
            app.UseHttpsRedirection();

            app.UseStaticFiles();

            // Order matters here: routing must come before authentication and authorization so
            // endpoint metadata is available to them, and all three must come before UseEndpoints.
            app.UseRouting();

            app.UseAuthentication();

            // Authorization middleware is added only for IAuthorizeHandler startups, matching the
            // services registered in ConfigureServices.
            if (this is IAuthorizeHandler)
                app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });

            // Configuro Listener/WebHook
            if (this is IListenerHandler)
                app.UseWebAPIListener();

            // EndApplication is hooked to the stopping event before StartApplication runs, so the
            // shutdown handler is in place before startup work begins.
            applicationLifetime.ApplicationStopping.Register(EndApplication);
            StartApplication();
        }


    }
}
