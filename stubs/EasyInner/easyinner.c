/*
 * Substituto simples da EasyInner.dll (biblioteca nativa da Topdata para a placa Inner, um
 * aparelho). Exporta as funções que Catracas/EasyInner.cs declara e age como placas Inner ligadas.
 * Compilado com gcc e carregado pelo cliente como "EasyInner.dll" (ver README).
 *
 * Comandos: lidos de "easyinner.in" na pasta desta biblioteca (arquivo ou FIFO), uma linha cada:
 *   conectar N     a placa N passa a responder
 *   N CODIGO       leitura do código CODIGO na placa N (origem 21, QR)
 *   N giro         a placa N informa o giro (origem 6)
 *   N fim          a placa N informa o fim do acionamento (origem 5)
 * O que a placa recebe (mensagens, bipes, liberações, lista) vai para a saída padrão e para
 * "easyinner.out" na mesma pasta.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef unsigned char u8;

#define MAX_INNERS 256
#define MAX_EVENTOS 64

typedef struct { u8 origem; char codigo[64]; } Evento;

static int conectado[MAX_INNERS];
static Evento fila[MAX_INNERS][MAX_EVENTOS];
static int inicio[MAX_INNERS], total[MAX_INNERS];
static int entrada = -1;
static char pendente[1024];
static size_t usado;
static char lista[8192];
static int qtd_lista;

static const char *pasta(void)
{
    static char dir[1024];
    if (!dir[0]) {
        Dl_info info;
        dladdr((void *)pasta, &info);
        strncpy(dir, info.dli_fname, sizeof dir - 1);
        char *barra = strrchr(dir, '/');
        if (barra) *barra = 0; else strcpy(dir, ".");
    }
    return dir;
}

static void dizer(const char *formato, ...)
{
    char linha[9000], caminho[1100];
    va_list args;
    va_start(args, formato);
    vsnprintf(linha, sizeof linha, formato, args);
    va_end(args);
    printf("[EasyInner] %s\n", linha);
    fflush(stdout);
    snprintf(caminho, sizeof caminho, "%s/easyinner.out", pasta());
    FILE *f = fopen(caminho, "a");
    if (f) { fprintf(f, "%s\n", linha); fclose(f); }
}

static int valido(int inner) { return inner >= 0 && inner < MAX_INNERS; }

static void enfileirar(int inner, u8 origem, const char *codigo)
{
    if (!valido(inner) || total[inner] == MAX_EVENTOS) return;
    Evento *e = &fila[inner][(inicio[inner] + total[inner]++) % MAX_EVENTOS];
    e->origem = origem;
    snprintf(e->codigo, sizeof e->codigo, "%s", codigo);
}

static void comando(char *linha)
{
    int n;
    char resto[64];
    if (sscanf(linha, "conectar %d", &n) == 1 && valido(n)) { conectado[n] = 1; dizer("inner %d conectado", n); return; }
    if (sscanf(linha, "%d %63s", &n, resto) != 2) return;
    if (!strcmp(resto, "giro")) enfileirar(n, 6, "");
    else if (!strcmp(resto, "fim")) enfileirar(n, 5, "");
    else enfileirar(n, 21, resto);
}

/* Lê o que chegou em easyinner.in desde a última vez. */
static void ler_comandos(void)
{
    if (entrada < 0) {
        char caminho[1100];
        snprintf(caminho, sizeof caminho, "%s/easyinner.in", pasta());
        entrada = open(caminho, O_RDONLY | O_NONBLOCK);
        if (entrada < 0) return;
    }
    ssize_t lidos;
    while ((lidos = read(entrada, pendente + usado, sizeof pendente - 1 - usado)) > 0) {
        usado += (size_t)lidos;
        pendente[usado] = 0;
        char *fim;
        while ((fim = strchr(pendente, '\n'))) {
            *fim = 0;
            comando(pendente);
            usado -= (size_t)(fim + 1 - pendente);
            memmove(pendente, fim + 1, usado + 1);
        }
        if (usado == sizeof pendente - 1) usado = 0;
    }
}

static u8 responde(int inner) { ler_comandos(); return valido(inner) && conectado[inner] ? 0 : 1; }

static u8 receber(int inner, u8 *origem, u8 *complemento, char *cartao, u8 *dia, u8 *mes, u8 *ano, u8 *hora, u8 *minuto, u8 *segundo)
{
    if (responde(inner) || total[inner] == 0) return 1;
    Evento *e = &fila[inner][inicio[inner]];
    inicio[inner] = (inicio[inner] + 1) % MAX_EVENTOS;
    total[inner]--;
    time_t agora = time(NULL);
    struct tm *t = localtime(&agora);
    *origem = e->origem;
    *complemento = 0;
    strcpy(cartao, e->codigo);
    *dia = (u8)t->tm_mday; *mes = (u8)(t->tm_mon + 1); *ano = (u8)(t->tm_year % 100);
    *hora = (u8)t->tm_hour; *minuto = (u8)t->tm_min; *segundo = (u8)t->tm_sec;
    return 0;
}

u8 DefinirTipoConexao(u8 tipo) { (void)tipo; return 0; }
u8 AbrirPortaComunicacao(int porta) { dizer("porta %d aberta", porta); ler_comandos(); return 0; }
void FecharPortaComunicacao(void) { }

u8 ReceberRelogio(int inner, u8 *dia, u8 *mes, u8 *ano, u8 *hora, u8 *minuto, u8 *segundo)
{
    (void)dia; (void)mes; (void)ano; (void)hora; (void)minuto; (void)segundo;
    return responde(inner);
}
u8 EnviarRelogio(int inner, u8 dia, u8 mes, u8 ano, u8 hora, u8 minuto, u8 segundo)
{
    (void)dia; (void)mes; (void)ano; (void)hora; (void)minuto; (void)segundo;
    return responde(inner);
}

u8 HabilitarMudancaOnLineOffLine(u8 habilita, u8 tempo) { (void)habilita; (void)tempo; return 0; }
u8 DefinirConfiguracaoTecladoOnLine(u8 digitos, u8 eco, u8 tempo, u8 cursor) { (void)digitos; (void)eco; (void)tempo; (void)cursor; return 0; }
u8 DefinirEntradasMudancaOnLine(u8 entrada_) { (void)entrada_; return 0; }
u8 DefinirEntradasMudancaOffLine(u8 teclado, u8 leitor1, u8 leitor2, u8 catraca) { (void)teclado; (void)leitor1; (void)leitor2; (void)catraca; return 0; }
u8 DefinirMensagemPadraoMudancaOffLine(u8 data, const char *mensagem) { (void)data; (void)mensagem; return 0; }
u8 DefinirMensagemPadraoMudancaOnLine(u8 data, const char *mensagem) { (void)data; (void)mensagem; return 0; }
u8 EnviarConfiguracoesMudancaAutomaticaOnLineOffLine(int inner) { return responde(inner); }

u8 DefinirPadraoCartao(u8 padrao) { (void)padrao; return 0; }
u8 ConfigurarInnerOnLine(void) { return 0; }
u8 ConfigurarAcionamento1(u8 funcao, u8 tempo) { (void)funcao; (void)tempo; return 0; }
u8 ConfigurarAcionamento2(u8 funcao, u8 tempo) { (void)funcao; (void)tempo; return 0; }
u8 ConfigurarLeitor1(u8 operacao) { (void)operacao; return 0; }
u8 ConfigurarLeitor2(u8 operacao) { (void)operacao; return 0; }
u8 ConfigurarTipoLeitor(u8 tipo) { (void)tipo; return 0; }
u8 DefinirQuantidadeDigitosCartao(u8 quantidade) { (void)quantidade; return 0; }
u8 InserirQuantidadeDigitoVariavel(u8 digito) { (void)digito; return 0; }
u8 HabilitarTeclado(u8 habilita, u8 ecoar) { (void)habilita; (void)ecoar; return 0; }
u8 RegistrarAcessoNegado(u8 tipo) { (void)tipo; return 0; }
u8 DefinirFuncaoDefaultLeitoresProximidade(u8 funcao) { (void)funcao; return 0; }
u8 ReceberDataHoraDadosOnLine(u8 recebe) { (void)recebe; return 0; }

u8 DefinirTipoListaAcesso(u8 tipo) { (void)tipo; return 0; }
u8 EnviarConfiguracoes(int inner)
{
    u8 r = responde(inner);
    if (!r) dizer("inner %d configurado", inner);
    return r;
}
u8 EnviarFormasEntradasOnLine(int inner, u8 digitos, u8 eco, u8 forma, u8 tempo, u8 cursor)
{
    (void)digitos; (void)eco; (void)forma; (void)tempo; (void)cursor;
    return responde(inner);
}
u8 EnviarMensagemPadraoOnLine(int inner, u8 data, const char *mensagem)
{
    (void)data;
    u8 r = responde(inner);
    if (!r) dizer("inner %d mensagem: %s", inner, mensagem);
    return r;
}
u8 ReceberDadosOnLine(int inner, u8 *origem, u8 *complemento, char *cartao, u8 *dia, u8 *mes, u8 *ano, u8 *hora, u8 *minuto, u8 *segundo)
{
    return receber(inner, origem, complemento, cartao, dia, mes, ano, hora, minuto, segundo);
}
u8 ReceberDadosOnLine_ComLetras(int inner, u8 *origem, u8 *complemento, char *cartao, u8 *dia, u8 *mes, u8 *ano, u8 *hora, u8 *minuto, u8 *segundo)
{
    return receber(inner, origem, complemento, cartao, dia, mes, ano, hora, minuto, segundo);
}

u8 PingOnLine(int inner) { return responde(inner); }

static u8 liberar(int inner, const char *sentido)
{
    u8 r = responde(inner);
    if (!r) dizer("inner %d libera %s", inner, sentido);
    return r;
}
u8 LiberarCatracaEntrada(int inner) { return liberar(inner, "entrada"); }
u8 LiberarCatracaSaida(int inner) { return liberar(inner, "saida"); }
u8 LiberarCatracaDoisSentidos(int inner) { return liberar(inner, "dois sentidos"); }

u8 AcionarBipCurto(int inner) { u8 r = responde(inner); if (!r) dizer("inner %d bip curto", inner); return r; }
u8 AcionarBipLongo(int inner) { u8 r = responde(inner); if (!r) dizer("inner %d bip longo", inner); return r; }

u8 InserirUsuarioListaAcesso(const char *cartao, u8 horario)
{
    (void)horario;
    size_t n = strlen(lista);
    snprintf(lista + n, sizeof lista - n, "%s%s", qtd_lista++ ? "," : "", cartao);
    return 0;
}
u8 EnviarListaAcesso(int inner)
{
    u8 r = responde(inner);
    if (!r) dizer("inner %d lista de acesso (%d): %s", inner, qtd_lista, lista);
    lista[0] = 0;
    qtd_lista = 0;
    return r;
}
