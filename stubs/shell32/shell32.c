/*
 * Substituto nativo simples da shell32.dll do Windows (o shell é parte do sistema hospedeiro),
 * para o RallaTra.Bandeja iniciar sob o Mono: só a função que ele chama. No Linux não há
 * identidade de aplicativo do shell a definir; a função responde S_OK (0), como no Windows.
 * Compilar ao lado do .exe: gcc -shared -fPIC -o libshell32.so shell32.c
 */
int SetCurrentProcessExplicitAppUserModelID(const void *appId)
{
    (void)appId;
    return 0;
}
