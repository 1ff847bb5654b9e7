/*
 * Starts the web host with Startup, which registers a shared token dictionary, the JWT filter, JWT
 * bearer authentication keyed from configuration, an open CORS policy, Swagger with a Bearer
 * scheme and Newtonsoft-based controllers. Configure then sets up the middleware pipeline in which
 * these pieces run. Configuration is exposed through a static property, readable anywhere once the
 * host has constructed Startup.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Text;
using DraleTo.Classes;
using OpenApi = Microsoft.OpenApi.Models;

namespace DraleTo
{
  public class Program
  {
    public static void Main(string[] args)
    {
      CreateHostBuilder(args).Build().Run();
    }

    public static IHostBuilder CreateHostBuilder(string[] args) =>
        Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(webBuilder => { webBuilder.UseStartup<Startup>(); });
  }

  public class Startup
  {
    public Startup(IConfiguration configuration)
    {
      Configuration = configuration;
    }

    /// <summary>
    /// Static with a private setter; it stays null until the host constructs Startup.
    /// </summary>
    public static IConfiguration Configuration { get; private set; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
      // One dictionary is registered as a singleton, so every consumer resolving
      // Dictionary<string, string> shares this same object for the life of the app.
      var userTokens = new Dictionary<string, string>();
      services.AddSingleton(userTokens);

      services.AddScoped<ValidateJwtTokenFilter>();

      // JWT bearer is made the default for authenticate, challenge and every other action, so
      // UseAuthentication reads the Authorization header on each request.
      services.AddAuthentication(options =>
      {
        options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
        options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
        options.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
      }).AddJwtBearer(options =>
      {
        // SaveToken keeps the raw token in the authentication properties, where GetTokenAsync can
        // read it back.
        options.SaveToken = true;
        options.RequireHttpsMetadata = false;
        // Issuer and audience are read from configuration but not checked, since both Validate
        // flags are false. JWT:Secret must be set, because GetBytes throws on null when these
        // options are first built.
        options.TokenValidationParameters = new TokenValidationParameters()
        {
          ValidateIssuer = false,
          ValidateAudience = false,
          ValidAudience = Configuration["JWT:ValidAudience"],
          ValidIssuer = Configuration["JWT:ValidIssuer"],
          IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration["JWT:Secret"])),
        };
      });

      services.AddCors((options) =>
      {
        options.AddPolicy("AllowAll", builder =>
        {
          builder.AllowAnyOrigin().AllowAnyMethod().AllowAnyHeader();
        });
      });

      services.AddSwaggerGen(c =>
      {
        c.SwaggerDoc("v1", new OpenApi.OpenApiInfo
        {
          Title = "DraleTo",
          Version = "v1"
        });
        // This scheme, together with the requirement below, makes Swagger UI send the entered
        // value in the Authorization header on every operation; the empty array means no scopes.
        c.AddSecurityDefinition("Bearer", new OpenApi.OpenApiSecurityScheme
        {
          Name = "Authorization",
          Type = OpenApi.SecuritySchemeType.ApiKey,
          Scheme = "Bearer",
          BearerFormat = "JWT",
          In = OpenApi.ParameterLocation.Header,
          Description = "Enter 'Bearer' [space] and then your valid token in the text input below.\r\n\r\nExample: \"Bearer eyJhbGciOiJIUzI1NiIsInR5cCI6IkpXVCJ9\""
        });
        c.AddSecurityRequirement(new OpenApi.OpenApiSecurityRequirement()
        {
          {
            new OpenApi.OpenApiSecurityScheme
            {
              Reference = new OpenApi.OpenApiReference
              {
                Type = OpenApi.ReferenceType.SecurityScheme,
                Id = "Bearer"
              }
            },
            new string[] { }
          }
        });
      });

      services.AddControllers()
        .AddNewtonsoftJson(options =>
        {
          // Output is capped at depth 10, reference loops are skipped instead of throwing, names
          // are camelCased and null properties left out.
          options.SerializerSettings.MaxDepth = 10;
          options.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
          options.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
          options.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
        });
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
      // The detailed exception page only appears in Development.
      if (env.IsDevelopment())
      {
        app.UseDeveloperExceptionPage();
      }

      app.UseSwagger();
      app.UseSwaggerUI(c =>
      {
        c.SwaggerEndpoint("/swagger/v1/swagger.json", "DraleTo v1");
      });

      app.UseCors("AllowAll");

      app.UseHttpsRedirection();

      // Authentication and authorization sit between UseRouting and UseEndpoints so they see the
      // chosen endpoint; authorization must follow authentication, or it would run before the user
      // is known.
      app.UseRouting();

      app.UseAuthentication();
      app.UseAuthorization();
      
      app.UseEndpoints(endpoints =>
      {
        endpoints.MapControllers();
      });
    }
  }
}
